/*
 * Four serializable module part kinds, CHIP through POWER, valued zero to three.
 */
using System;

[Serializable]
public enum ModulePartType
{
    CHIP,
    FUSE,
    GEAR,
    POWER
}
