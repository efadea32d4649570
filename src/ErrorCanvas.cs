using UnityEngine;

/// <summary>
/// The highest overlay which can be used to display error messages during debugging.
/// </summary>
public class ErrorCanvas : MonoBehaviour {

	public static ErrorCanvas Instance { get; private set; }

	void Awake () {
		// The latest instance to wake replaces any earlier one.
		Instance = this;
	}
}
