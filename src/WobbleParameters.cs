using System;

/// <summary>
/// Inspector settings of an ability button's wobble effect; no code reads them.
/// </summary>
[Serializable]
public class WobbleParameters
{
}
