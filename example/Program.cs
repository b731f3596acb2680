// The example plays the game's part for the plug-in: it makes a BepInEx folder, builds a scene (Scene.cs, standing in
// for the game), loads the plug-in through BepInEx's chain-loader as the game's BepInEx would, and runs frames,
// taking commands one a line from standard input:
//   frames N | key F8 | screen | click <index or text> | type <control name> <text> | renderers | quit
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SkinRecolor.Example
{
    public static class Program
    {
        /// <summary>
        /// Both ways out, the quit command and the end of standard input, call StandIn.Quit and
        /// return 0, so a piped script without a final quit still ends the same way.
        /// </summary>
        public static int Main(string[] args)
        {
            // With no argument a new temp folder is used whose name ends in a GUID in "N" form (32
            // hex digits, no hyphens), so every run starts with no config from an earlier run;
            // passing a folder reuses whatever config it holds.
            string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "skinrecolor-example-" + Guid.NewGuid().ToString("N"));
            // This must come before LoadPlugins: BaseUnityPlugin's constructor builds its
            // ConfigFile path from Paths.ConfigPath as the plug-in is added.
            Paths.ConfigPath = Path.Combine(root, "config");
            Console.WriteLine("BepInEx folder: " + root);

            Scene scene = Scene.Build();
            // The assembly is loaded by its simple name, and the chain-loader adds each
            // [BepInPlugin] class in it that passes its [BepInProcess] filters to a new
            // GameObject.
            Chainloader.LoadPlugins(Assembly.Load("SkinRecolor"));
            // One frame runs before the first command is read.
            StandIn.Frame();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splitting into at most two pieces keeps everything after the command word as one
                // argument, so "type Name hello world" passes "Name hello world" on to the type
                // branch.
                string[] parts = line.Trim().Split(' ', 2);
                string arg = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                switch (parts[0])
                {
                    case "frames":
                        if (int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)) StandIn.Frames(count);
                        else Console.WriteLine("Bad command: " + line);
                        break;
                    case "key":
                        // ignoreCase is true, so "key f8" matches Key.F8; Enum.TryParse also takes
                        // a number such as "key 5" as that enum value. A frame follows so the
                        // press is seen while it is current.
                        if (Enum.TryParse(arg, true, out Key key)) { StandIn.PressKey(key); StandIn.Frame(); }
                        else Console.WriteLine("Bad command: " + line);
                        break;
                    case "screen":
                        foreach (GuiControl control in StandIn.Controls) Console.WriteLine(control);
                        break;
                    case "click":
                        // NumberStyles.None accepts digits only, so "click 3" clicks by index,
                        // while "click -1" or "click Save" goes to the text overload.
                        if (int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out int index)) StandIn.Click(index);
                        else StandIn.Click(arg);
                        break;
                    case "type":
                        // A name with no text after it types an empty string.
                        string[] typed = arg.Split(' ', 2);
                        StandIn.Type(typed[0], typed.Length > 1 ? typed[1] : string.Empty);
                        break;
                    case "renderers":
                        PrintRenderers(scene);
                        break;
                    case "quit":
                        StandIn.Quit();
                        return 0;
                    case "":
                        break;
                    default:
                        Console.WriteLine("Unknown command: " + parts[0]);
                        break;
                }
            }
            StandIn.Quit();
            return 0;
        }

        /// <summary>
        /// One block is reused for every read: GetPropertyBlock overwrites it each time, first with
        /// the renderer-wide block, then with each material's own block.
        /// </summary>
        private static void PrintRenderers(Scene scene)
        {
            var block = new MaterialPropertyBlock();
            foreach (Renderer r in scene.Renderers)
            {
                r.GetPropertyBlock(block);
                // If the renderer-wide block has no _HueShift, the value from the first shared
                // material is shown in parentheses instead.
                Console.WriteLine(r.name + ": _HueShift " + (block.HasFloat(Id("_HueShift")) ? Num(block.GetFloat(Id("_HueShift"))) : "(material's " +
                    Num(r.sharedMaterial.GetFloat(Id("_HueShift"))) + ")"));
                for (int m = 0; m < r.sharedMaterials.Length; m++)
                {
                    r.GetPropertyBlock(block, m);
                    // Materials without their own block are not printed.
                    if (block.isEmpty) continue;
                    Texture tex = block.GetTexture(Id("_MainTex"));
                    // Materials are numbered from 1, the same ordinal that
                    // ShaderSettings.PartNameOf puts after '#'.
                    Console.WriteLine("  material " + (m + 1) + ": _Color " + Show(block, "_Color") + ", _TrimColor " + Show(block, "_TrimColor") +
                        ", _EmissionColor " + Show(block, "_EmissionColor") + ", _SpecularColor " + Show(block, "_SpecularColor") +
                        ", _MainTex " + (tex != null ? tex.name : "-"));
                }
            }
        }

        private static int Id(string name) => Shader.PropertyToID(name);

        /// <summary>
        /// At most three decimals and no trailing zeros: 0.12345 prints "0.123" and 2 prints "2".
        /// </summary>
        private static string Num(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// ToHtmlStringRGB gives six hex digits with no alpha, so a block color (1, 0, 0, 0.5)
        /// shows as "#FF0000"; "-" means the block has no such color.
        /// </summary>
        private static string Show(MaterialPropertyBlock block, string name) =>
            block.HasColor(Id(name)) ? "#" + ColorUtility.ToHtmlStringRGB(block.GetColor(Id(name))) : "-";
    }
}
