// The example: BepInEx's part (creates the plug-in and calls Load) and the player's part (one command a line
// from standard input, in a shift with the orders given as arguments). See README.md.
using System;
using System.Globalization;
using System.Linq;
using Nivalis;
using NivalisDishQueue;
using TMPro;
using UnityEngine;

new DishQueuePlugin().Load();
Shift.Open(args);
Console.WriteLine("shift opened with " + Shift.Dishes.Count + " dish(es) and " + Shift.Customers.Count + " customer(s)");

string? line;
// Commands are read until standard input ends, which is when ReadLine returns null.
while ((line = Console.ReadLine()) != null)
{
    // Repeated spaces give no empty words, so a blank or all-space line is skipped. Only the first
    // two words are used, and any further ones are ignored.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    Console.WriteLine("> " + line.Trim());
    // The argument is parsed with the invariant culture, so "wait 0.5" reads the same on any
    // locale. A missing argument counts as 0, and a non-number throws. pick, serve and leave
    // truncate it: "pick 2.9" picks dish 2.
    var n = words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 0f;
    switch (words[0])
    {
        case "pick":
            Console.WriteLine("the game offered the pickup of dish " + n + ": " + (Shift.Pick((int)n) ? "yes" : "no"));
            break;
        case "serve":
            Shift.Serve((int)n);
            break;
        case "drop":
            Shift.Drop();
            break;
        case "leave":
            Shift.Leave((int)n);
            break;
        case "wait":
            // Only wait keeps the fraction of the argument.
            Frames.Run(n);
            break;
        case "save":
            SerializationManager.Save();
            break;
        case "autosave":
            SerializationManager.AutoSave();
            break;
        case "tray":
            for (var i = 0; i < Shift.Dishes.Count; i++)
            {
                var dish = Shift.Dishes[i];
                var gone = dish == null;
                // A gone dish gets default bounds, which are never printed.
                var bounds = gone ? default : dish.GetComponent<Renderer>().bounds;
                var parent = gone ? null : dish.transform.parent;
                // The tray check comes first. Any other parent carrying a PlayerCharacter counts
                // as stacked. Bounds are printed only for "in hand" and "stacked".
                var where = gone ? "gone"
                    : parent == Shift.Hands.tray.transform ? "in hand"
                    : parent != null && parent.GetComponent<PlayerCharacter>() != null ? "stacked"
                    : "elsewhere";
                Console.WriteLine($"dish {i + 1} {dish.name}: {where}" +
                    (where == "elsewhere" || where == "gone" ? "" : $", bottom {bounds.min.y:0.000} top {bounds.max.y:0.000}"));
            }

            break;
        case "hud":
            // FindObjectsOfTypeAll also returns inactive objects, so only texts active in the
            // hierarchy are kept. Quest-named texts are left out because they belong to the game's
            // own quest list.
            var texts = Resources.FindObjectsOfTypeAll<TMP_Text>()
                .Where(t => t.gameObject.activeInHierarchy && !t.name.Contains("Quest")).ToList();
            foreach (var label in GUI.Labels)
            {
                Console.WriteLine("classic panel label: " + label);
            }

            foreach (var text in texts)
            {
                Console.WriteLine($"game-style text ({text.font.name}, size {text.fontSize}, colour {text.color}):");
                Console.WriteLine("  " + text.text.Replace("\n", "\n  "));
            }

            // "nothing shown" appears only when the classic panel and the game-style texts are
            // both empty.
            if (GUI.Labels.Count == 0 && texts.Count == 0)
            {
                Console.WriteLine("nothing shown");
            }

            break;
        default:
            // An unknown command is reported, and reading goes on with the next line.
            Console.WriteLine("unknown command: " + words[0]);
            break;
    }
}
