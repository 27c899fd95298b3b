// The start: does the host's part for the game. It builds the scenes in code as their data would,
// runs the player loop, feeds device input and prints what changes.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        UnityHost.Start();
        UnityHost.LogWriter = Console.Out;
        Scenes.Register();
        SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine($"[scene] loaded {scene.buildIndex} {scene.name}");

        SceneManager.LoadScene(0);
        UnityHost.Frames(2);
        Console.WriteLine($"[menu] buttons shown: {Scenes.Find("Buttons").activeSelf}, loading shown: {Scenes.Find("Loading").activeSelf}");
        Console.WriteLine("[menu] click Play");
        Scenes.Find("Play").GetComponent<Button>().Click();
        Console.WriteLine($"[menu] buttons shown: {Scenes.Find("Buttons").activeSelf}, loading shown: {Scenes.Find("Loading").activeSelf}");
        UnityHost.Frame();
        Console.WriteLine($"[scene] active: {SceneManager.GetActiveScene().buildIndex} {SceneManager.GetActiveScene().name}");
    }
}
