// Stand-in for GTA V's screen and ScriptHookVDotNet's loader: `GameHost.exe SCRIPT.dll...` runs the scripts in a window
// about 30 frames a second, hands them the keys pressed there, paints the open LemonUI menus and a status block,
// and takes world commands on standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;
using LemonUI;
using LemonUI.Menus;

namespace GTA
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // ScriptHookVDotNet loads scripts from the game's scripts folder; here the assemblies
            // named on the command line are loaded instead, and ScriptHost creates every
            // non-abstract Script subclass in them.
            var host = new ScriptHost(args.Select(Assembly.LoadFrom).ToArray());
            Application.Run(new GameWindow(host));
        }
    }

    internal sealed class GameWindow : Form
    {
        private const string Usage = "usage: player X Y Z | waypoint X Y Z | waypoint off | ped MODEL X Y Z";
        private const int VisibleRows = 10;
        private const float Row = 24f;
        private readonly ScriptHost _host;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly ConcurrentQueue<string> _commands = new ConcurrentQueue<string>();
        private readonly Font _bannerFont = new Font(FontFamily.GenericSansSerif, 20f, FontStyle.Bold);
        private readonly Brush _rowBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
        private readonly StringFormat _right = new StringFormat { Alignment = StringAlignment.Far };

        public GameWindow(ScriptHost host)
        {
            _host = host;
            Text = "GameHost";
            ClientSize = new Size(960, 720);
            DoubleBuffered = true;
            BackColor = Color.DarkOliveGreen;
            var timer = new System.Windows.Forms.Timer { Interval = 33 };
            timer.Tick += (s, e) => Frame();
            timer.Start();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) _commands.Enqueue(line);
            }) { IsBackground = true }.Start();
        }

        private void Frame()
        {
            while (_commands.TryDequeue(out string command))
                Console.WriteLine(Run(command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
            _host.Tick((int)_clock.ElapsedMilliseconds - Game.GameTime);
            Invalidate();
        }

        private static string Run(string[] words)
        {
            if (words.Length == 2 && words[0] == "waypoint" && words[1] == "off")
            {
                Function.Call(Hash.SET_WAYPOINT_OFF);
                return "waypoint off";
            }
            int at = words.Length > 0 && words[0] == "ped" ? 2 : 1;
            var numbers = new float[3];
            if (words.Length != at + 3 || !Enumerable.Range(0, 3).All(i =>
                    float.TryParse(words[at + i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])))
                return Usage;
            var position = new Vector3(numbers[0], numbers[1], numbers[2]);
            switch (words[0])
            {
                case "player":
                    Game.Player.Character.Position = position;
                    return $"player at {position}";
                case "waypoint":
                    World.WaypointPosition = position;
                    return $"waypoint at {position}";
                case "ped":
                    World.CreatePed(new Model(words[1]), position);
                    return $"ped {words[1]} at {position}";
            }
            return Usage;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            _host.Press(e.KeyData);
            e.Handled = true;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            float y = 20f;
            foreach (var menu in ObjectPool.Pools.SelectMany(p => p.Menus).Where(m => m.Visible).ToList())
                y = PaintMenu(e.Graphics, menu, 20f, y) + 20f;
            PaintStatus(e.Graphics, 480f, 20f);
        }

        private float PaintMenu(Graphics g, NativeMenu menu, float x, float y)
        {
            float width = menu.Width;
            float bannerHeight = menu.Banner.Size.Height / 2f;
            using (var banner = new SolidBrush(menu.Banner.Color))
                g.FillRectangle(banner, x, y, width, bannerHeight);
            g.DrawString(menu.Title, _bannerFont, Brushes.White, x + 10f, y + 12f);
            y += bannerHeight;
            g.FillRectangle(Brushes.Black, x, y, width, Row);
            g.DrawString(menu.Subtitle.ToUpperInvariant(), Font, Brushes.LightSkyBlue, x + 6f, y + 5f);
            if (menu.ItemCount == CountVisibility.Always)
                g.DrawString($"{menu.SelectedIndex + 1} / {menu.Items.Count}", Font, Brushes.LightSkyBlue,
                    new RectangleF(x, y + 5f, width - 6f, Row), _right);
            y += Row;
            int first = System.Math.Max(0, System.Math.Min(menu.SelectedIndex - VisibleRows + 1, menu.Items.Count - VisibleRows));
            for (int i = first; i < System.Math.Min(first + VisibleRows, menu.Items.Count); i++)
            {
                var item = menu.Items[i];
                bool selected = i == menu.SelectedIndex;
                g.FillRectangle(selected ? Brushes.White : _rowBrush, x, y, width, Row);
                Brush text = !item.Enabled ? Brushes.Gray : selected ? Brushes.Black : Brushes.White;
                // LemonUI draws a checkbox as a sprite; here it becomes a text marker in front of
                // the title.
                string title = item is NativeCheckboxItem checkbox
                    ? (checkbox.Checked ? "[x] " : "[ ] ") + item.Title
                    : item.Title;
                g.DrawString(title, Font, text, x + 6f, y + 5f);
                g.DrawString(item.AltTitle, Font, text, new RectangleF(x, y + 5f, width - 6f, Row), _right);
                y += Row;
            }
            return y;
        }

        private void PaintStatus(Graphics g, float x, float y)
        {
            Vector3 player = Game.Player.Character.Position;
            // In the game, a short-range blip shows on the minimap only near the player; here that
            // range is a fixed 200 m, and the blips are listed nearest first with the first five
            // named.
            var minimap = World.Blips.Where(b => !b.IsShortRange || b.Position.DistanceTo(player) <= 200f)
                .OrderBy(b => b.Position.DistanceTo(player)).ToList();
            string status = $"Game time: {Game.GameTime} ms\n" +
                $"Player: {player}\n" +
                $"Waypoint: {(Game.IsWaypointActive ? World.WaypointPosition.ToString() : "none")}\n" +
                $"Blips on the map: {World.Blips.Count}\n" +
                $"Blips on the minimap: {minimap.Count}\n" +
                string.Concat(minimap.Take(5).Select(b => $"    {b.Name}  {b.Position.DistanceTo(player):0} m\n")) +
                $"Last sound: {Game.LastSoundPlayed ?? "none"}";
            using (var background = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
                g.FillRectangle(background, x, y, 460f, 230f);
            g.DrawString(status, Font, Brushes.White, x + 8f, y + 8f);
        }
    }
}
