/*
 * Builds the title screen: a title label, Start and How-to buttons, and a full-screen how-to layer
 * whose page image is also its page button. The release log, title and how-to controllers are all
 * added to the canvas object itself, and the title and how-to ones are then handed their buttons,
 * roots, clip and three page sprites in order.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// TitleScene as the engine would load it: the start button, the how-to screen with three pages,
/// the release log filter and the fixed-aspect fit.
/// </summary>
public static class TitleScene
{
    public static void Build()
    {
        Transform content = SceneKit.Screen("TitleCanvas", out GameObject canvas);
        Sprite buttonSprite = new Sprite("button");

        SceneKit.Label("Title", content, "Clicker", 0f, 200f, 600f, 120f);
        Button startButton = SceneKit.ButtonNode("StartButton", content, "Start", buttonSprite, 0f, 0f, 240f, 80f);
        Button howToButton = SceneKit.ButtonNode("HowToButton", content, "How to play", buttonSprite, 0f, -120f, 240f, 80f);

        GameObject howToScreen = SceneKit.Node("HowToScreen", content, 0f, 0f, 1280f, 720f, typeof(CanvasGroup));
        Image page = SceneKit.Picture("HowToPage", howToScreen.transform, null, 0f, 0f, 1280f, 720f);
        // The Button goes on the page image's own object, so the page and howToPageButton are one
        // click target; the image starts without a sprite.
        Button pageButton = page.gameObject.AddComponent<Button>();

        canvas.AddComponent<ReleaseLogController>();

        TitleScreenController title = canvas.AddComponent<TitleScreenController>();
        SceneKit.Set(title, "gameStartButton", startButton);
        SceneKit.Set(title, "gameStartSeClip", new AudioClip("start", 0.5f));

        HowToScreenController howTo = canvas.AddComponent<HowToScreenController>();
        SceneKit.Set(howTo, "howToOpenButton", howToButton);
        SceneKit.Set(howTo, "howToRoot", howToScreen);
        SceneKit.Set(howTo, "howToCanvasGroup", howToScreen.GetComponent<CanvasGroup>());
        SceneKit.Set(howTo, "howToPageButton", pageButton);
        SceneKit.Set(howTo, "howToPageImage", page);
        SceneKit.Set(howTo, "howToPageSprites", new List<Sprite> { new Sprite("howto_1"), new Sprite("howto_2"), new Sprite("howto_3") });
    }
}
