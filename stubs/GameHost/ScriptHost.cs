// Stand-in for ScriptHookVDotNet's script domain: creates the scripts of an assembly in a new game,
// runs their frames (Tick) and hands them the keys pressed (KeyDown, then the menus of that frame).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LemonUI;

namespace GTA
{
    public sealed class ScriptHost
    {
        private readonly List<Script> _scripts = new List<Script>();

        public ScriptHost(params Assembly[] assemblies)
        {
            // Each host starts a new world and empties LemonUI's shared pools; reloading scripts
            // under ScriptHookVDotNet leaves the game world as it was.
            World.Reset();
            ObjectPool.Pools.Clear();
            ObjectPool.PressedKeys.Clear();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (type.IsSubclassOf(typeof(Script)) && !type.IsAbstract)
                    _scripts.Add((Script)Activator.CreateInstance(type));
            }
        }

        // One frame, milliseconds after the last one
        public void Tick(int milliseconds)
        {
            Game.GameTime += milliseconds;
            foreach (var script in _scripts)
                script.RaiseTick();
        }

        // keyData: the key with the modifier keys held (Keys.Shift | Keys.Enter), held through KeyDown and the frame that
        // hands the key to the menus
        public void Press(Keys keyData)
        {
            byte[] keyStates = KeyStateTable();
            Keys[] modifiers = { Keys.Shift, Keys.Control, Keys.Alt };
            var before = new byte[modifiers.Length];
            Array.Copy(keyStates, (int)Keys.ShiftKey, before, 0, before.Length);
            for (int i = 0; i < modifiers.Length; i++)
                keyStates[(int)Keys.ShiftKey + i] = (byte)((keyData & modifiers[i]) != 0 ? 0x80 : 0);
            try
            {
                var e = new KeyEventArgs(keyData);
                foreach (var script in _scripts)
                    script.RaiseKeyDown(e);
                ObjectPool.PressedKeys.Enqueue(e.KeyCode);
                Tick(0);
            }
            finally
            {
                Array.Copy(before, 0, keyStates, (int)Keys.ShiftKey, before.Length);
            }
        }

        // Mono's Windows Forms answers Control.ModifierKeys from its X11 keyboard's key state table:
        // Shift, Control and Alt at Keys.ShiftKey, ControlKey and Menu (0x10-0x12)
        private static byte[] KeyStateTable()
        {
            Keys unused = Control.ModifierKeys; // starts Mono's X11 driver and its keyboard
            object keyboard = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                .GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return (byte[])keyboard.GetType()
                .GetField("key_state_table", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(keyboard);
        }
    }
}
