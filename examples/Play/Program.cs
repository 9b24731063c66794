using System;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// The start: what Unity's player would do. Loads MainMenu, presses the menu entry the first argument names
/// (a Start_* method of MainMenuModeSelector, or "preset N"), then runs frames while the bot plays, until
/// the game is won or lost or the cap of simulated seconds is reached; prints the HUD's texts and the result.
/// </summary>
public static class Program
{
    /// <summary>
    /// Each step is one thirtieth of a second, so the default cap of 900 s is 27,000 frames.
    /// </summary>
    const float FrameStep = 1f / 30f;

    public static int Main(string[] args)
    {
        string entry = args.Length > 0 ? args[0] : "Start_Core_Global_Casual";
        int next = 1;
        int presetIndex = -1;
        if (entry == "preset")
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: preset N [cap seconds]");
                return 2;
            }
            // Parsed with the invariant culture. A malformed N throws instead of printing the
            // usage line.
            presetIndex = int.Parse(args[1], CultureInfo.InvariantCulture);
            next = 2;
        }
        // The optional cap comes right after the entry, or after "preset N" when that form is
        // used.
        float cap = args.Length > next ? float.Parse(args[next], CultureInfo.InvariantCulture) : 900f;

        GemCoreScenes.Register();
        SceneManager.LoadScene("MainMenu");
        EngineHost.Step(FrameStep);

        var menu = GemCoreScenes.Menu;
        var click = new PointerEventData(EventSystem.current);
        if (entry == "preset")
        {
            menu.presetButton.presetIndex = presetIndex;
            menu.presetButton.GetComponent<UnityEngine.UI.Button>().OnPointerClick(click);
        }
        else if (entry == "QuitGame")
        {
            menu.quitButton.OnPointerClick(click);
        }
        else if (menu.modeButtons.TryGetValue(entry, out var button))
        {
            button.OnPointerClick(click);
        }
        else
        {
            Console.Error.WriteLine($"No menu entry '{entry}'. Entries: {string.Join(", ", menu.modeButtons.Keys)}, QuitGame, preset N");
            return 2;
        }
        // One more frame is stepped so the click's scene load or quit request can take effect
        // before either is checked.
        EngineHost.Step(FrameStep);

        if (EngineHost.QuitRequested)
        {
            Console.WriteLine("Result: quit");
            return 0;
        }
        if (SceneManager.GetActiveScene().name != "Game")
        {
            Console.WriteLine("Result: no game started");
            return 1;
        }

        var game = GemCoreScenes.Game.game;
        string result = null;
        // Both handlers are hooked after the Game scene is active and before any frame of play
        // runs, so an outcome raised during play is not missed.
        game.OnWin += () => result = "win";
        game.OnLose += () => result = "loss";

        // Time.time counts from program start, so the cap also covers the menu frames.
        while (result == null && Time.time < cap && !EngineHost.QuitRequested)
            EngineHost.Step(FrameStep);

        // Let the end-of-run panels and texts settle.
        float settle = Time.time + 4f;
        while (Time.time < settle) EngineHost.Step(FrameStep);

        Console.WriteLine();
        Console.WriteLine("HUD:");
        foreach (var f in typeof(GameHUDController).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            // Only TMP_Text fields with text are printed. Line breaks become " | " so each field
            // stays on one line.
            if (f.GetValue(GemCoreScenes.Game.hud) is TMP_Text text && !string.IsNullOrEmpty(text.text))
                Console.WriteLine($"  {f.Name}: {text.text.Replace("\n", " | ")}");
        }
        // The settle loop ran 4 simulated seconds past the end of play, so 4 is taken off
        // Time.time. A win at 120.0 s therefore prints about 120.0 s, not 124.0 s.
        Console.WriteLine($"Result: {result ?? (EngineHost.QuitRequested ? "quit" : "cap reached")} after {Time.time - 4f:F1} s, {game.Moves} moves, score {game.Score}");
        return 0;
    }
}
