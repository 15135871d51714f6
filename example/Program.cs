// The start: it does the engine's part and no more. It lays out the level, reads typed commands
// one a line and runs the frames at 60 a second; after each command it prints one line of what a
// player would see. Commands: left, right, jump and emote are keys held together, a number is how
// many frames they are held (1 if none); connect [host] joins the game server; quit ends the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var level = new Level();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    int frames = 1;
    var keys = new List<string>();
    foreach (string word in words)
    {
        if (int.TryParse(word, out int n))
            frames = n;
        else
            keys.Add(word == "emote" ? "g" : word);
    }
    if (words.FirstOrDefault() == "connect")
    {
        level.Multiplayer.targetIP = words.Length > 1 ? words[1] : "localhost";
        level.Multiplayer.TryConnect();
        keys.Clear();
    }

    Input.Hold(keys.ToArray());
    for (int i = 0; i < frames; i++)
    {
        Engine.Step(1f / 60f);
        Thread.Sleep(1000 / 60);
    }
    Input.Hold();
    Console.WriteLine(Screen());
}
Engine.Quit();

string Place(Vector2 p) => $"({p.x:0.00}, {p.y:0.00})";

string Screen()
{
    PlayerAnimator animator = level.Player.animator;
    string screen = $"player {Place(level.Player.transform.position)} {animator.PlayerFace.sprite.name}"
        + (animator.PlayerBody.gameObject.activeSelf ? "" : " hidden")
        + $" | camera {Place(level.Camera.transform.position)}";
    if (level.Messagebox.Text.gameObject.activeSelf)
        screen += $" | box \"{level.Messagebox.Text.text}\"";
    screen += $" | fade {level.Fadeout.Cover.color.a:0.00} | {level.Multiplayer.dbg.text.Replace("\n", ", ")}";
    foreach (GameObject remote in level.Renderer.Players.Values)
        screen += $" | {remote.GetComponent<PlayerAnimator>().MPUsername.text} {Place(remote.transform.position)} {(remote.activeSelf ? "shown" : "hidden")}";
    return screen;
}
