/*
 * Once loading is over, calls back on every frame while the scene container's name contains the
 * target scene's name, compared case-insensitively. It keeps firing until it is removed.
 */
using UnityEngine;

public class TutoSceneListener : TutoListener
{
    Scene scene;

    public void Init(Scene sceneIn, string messageIn, TutoListenerCallback callbackIn)
    {
        base.Init(messageIn, callbackIn);

        scene = sceneIn;
    }

    internal void Update()
    {
        if (SceneController.Instance.SceneContainer == null || SceneController.Instance.LoadingScene)
            return;

        if (SceneController.Instance.SceneContainer.name.ToLower().Contains(scene.ToString().ToLower()))
        {
            callback(this, message);
        }
    }
}
