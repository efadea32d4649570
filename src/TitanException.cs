/*
 * UnityException that shows an error popup with its message and code at construction when
 * TutorialController.Instance exists.
 */
using UnityEngine;

public class TitanException : UnityException
{
    public TitanException(string message, int code = -1) : base(message)
    {
        if (TutorialController.Instance != null)
        {
            ErrorWindow.PopError(message, code);
        }
    }
}
