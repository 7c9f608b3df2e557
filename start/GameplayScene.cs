using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The "Gameplay" scene: the objects the scene file would hold, created in code, with the values the scene
/// would hold set in one place each; every reference left empty is filled by <see cref="SceneBuilder"/>.
/// </summary>
public static class GameplayScene
{
    public static void Build()
    {
        var b = new SceneBuilder();
        GameObject camera = b.Root("Main Camera", typeof(Camera));
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0, 12, -8);
        camera.transform.LookAt(Vector3.zero);
        b.Root("EventSystem", typeof(EventSystem));
        b.Root("Canvas", typeof(RectTransform), typeof(Canvas));
        UiScene.Build(b);
        MenuScene.Build(b);
        BoardScene.Build(b);
        b.FillEmptyReferences();
        BoardView.Attach();
    }
}
