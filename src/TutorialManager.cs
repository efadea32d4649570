using UnityEngine;

/// <summary>
/// There are callbacks for several conditions in the data objects
/// that are checked for a certain callback when a tutorial message is sent.
/// </summary>
/// <param name="caller">Caller.</param>
/// <param name="message">Message.</param>
public delegate void TutoListenerCallback(Object caller, string message);
