/*
 * Builds the chat scene, points its chat panel at the quid and optional name from the command
 * line, then drives it frame by frame from commands typed on standard input. A background thread
 * feeds console lines into a blocking queue, so the main loop never waits on input. Each pass
 * applies every queued command, runs one frame and sleeps 30 ms. The loop ends on the quit flag,
 * or once input has closed and the queue is drained.
 */
using System.Collections.Concurrent;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The start: does Unity's part (scene, player loop, typed input) and sets the chat that the chat list would set.
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- CHATQUID [CHATNAME]");
    return;
}
var core = Scene.Build();
PlayerLoop.Frame();
var chat = core.transform.Find("PanelChat").GetComponent<PanelChat>();
chat.chatName = args.Length > 1 ? args[1] : "";
chat.quid = args[0];

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) commands.Add(line);
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

while (!PlayerLoop.quit && !commands.IsCompleted)
{
    while (commands.TryTake(out var command))
    {
        // At most three parts, so typed text keeps its spaces: "type MessageInput hi there" gives
        // type, MessageInput and "hi there".
        var words = command.Split(' ', 3);
        var target = words.Length > 1 ? GameObject.Find(words[1]) : null;
        if (words[0] == "screen") Print(core.transform, "");
        else if (words[0] == "key" && words.Length > 1 && Enum.TryParse(words[1], out KeyCode key)) Input.keysDown.Add(key);
        else if (target == null || words.Length < 3) Console.WriteLine("commands: type OBJECT TEXT | click OBJECT METHOD | key KEYCODE | screen (OBJECT: an active object)");
        else if (words[0] == "type") target.GetComponent<TMP_InputField>()?.text = words[2];
        else if (words[0] == "click") target.SendMessage(words[2]);
    }
    PlayerLoop.Frame();
    Thread.Sleep(30);
}

// The active objects in sibling order, the last drawn on top.
static void Print(Transform transform, string indent)
{
    // An inactive object hides its whole subtree.
    if (!transform.gameObject.activeSelf) return;
    var line = indent + transform.name;
    if (transform.GetComponent<TMP_Text>() is TMP_Text label) line += $" \"{label.text}\"";
    if (transform.GetComponent<TMP_InputField>() is TMP_InputField field) line += $" [{field.text}]";
    if (transform.GetComponent<Text>() is Text text) line += $" \"{text.text}\" {text.color}";
    if (transform.GetComponent<Image>() is Image image) line += image.enabled ? " (image shown)" : " (image hidden)";
    Console.WriteLine(line);
    foreach (Transform child in transform) Print(child, indent + "  ");
}
