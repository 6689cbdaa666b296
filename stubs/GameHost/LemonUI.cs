// Stand-in for LemonUI (SHVDN3 build): menus that take the keys the host hands them; GameWindow paints the open ones.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LemonUI.Elements;
using LemonUI.Menus;

namespace LemonUI
{
    public class ObjectPool
    {
        // The keys pressed since the last Process
        internal static readonly Queue<Keys> PressedKeys = new Queue<Keys>();
        internal static readonly List<ObjectPool> Pools = new List<ObjectPool>();
        internal readonly List<NativeMenu> Menus = new List<NativeMenu>();

        public ObjectPool()
        {
            Pools.Add(this);
        }

        public void Add(NativeMenu menu)
        {
            Menus.Add(menu);
        }

        /// <summary>
        /// Unlike LemonUI, whose Process also draws menus and reads game controls, this stub only
        /// hands each queued key to the menus that are visible when that key is taken, so a submenu
        /// opened by Enter gets only the keys after it.
        /// </summary>
        public void Process()
        {
            while (PressedKeys.Count > 0)
            {
                Keys key = PressedKeys.Dequeue();
                foreach (var menu in Menus.Where(m => m.Visible).ToList())
                    menu.Press(key);
            }
        }
    }
}

namespace LemonUI.Elements
{
    public class ScaledRectangle
    {
        public ScaledRectangle(PointF position, SizeF size)
        {
            // The position argument is dropped in this stub, while LemonUI keeps it as the
            // rectangle's Position.
            Size = size;
        }

        public SizeF Size { get; }
        public Color Color { get; set; }
    }
}

namespace LemonUI.Menus
{
    public enum CountVisibility
    {
        Auto,
        Always,
    }

    public class NativeMenu
    {
        public NativeMenu(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        internal string Title { get; }
        internal string Subtitle { get; }
        public ScaledRectangle Banner { get; set; }
        public float Width { get; set; }
        public CountVisibility ItemCount { get; set; }
        public bool Visible { get; set; }
        internal List<NativeItem> Items { get; } = new List<NativeItem>();
        internal int SelectedIndex { get; private set; }
        internal NativeMenu Parent { get; private set; }

        public void Add(NativeItem item)
        {
            Items.Add(item);
        }

        public NativeSubmenuItem AddSubMenu(NativeMenu menu)
        {
            var item = new NativeSubmenuItem(menu);
            menu.Parent = this;
            Add(item);
            return item;
        }

        // Up/Down move the selection, Enter activates the selected item, Backspace/Escape go back
        internal void Press(Keys key)
        {
            switch (key)
            {
                case Keys.Up:
                    SelectedIndex = (SelectedIndex + Items.Count - 1) % Items.Count;
                    break;
                case Keys.Down:
                    SelectedIndex = (SelectedIndex + 1) % Items.Count;
                    break;
                case Keys.Enter:
                    if (Items[SelectedIndex].Enabled) Items[SelectedIndex].Activate();
                    break;
                case Keys.Back:
                case Keys.Escape:
                    Visible = false;
                    if (Parent != null) Parent.Visible = true;
                    break;
            }
        }
    }

    public class NativeItem
    {
        public NativeItem(string title, string description, string altTitle)
        {
            // The description argument is dropped in this stub, while LemonUI keeps it as the
            // item's Description.
            Title = title;
            AltTitle = altTitle;
        }

        public string Title { get; set; }
        public string AltTitle { get; set; }
        public bool Enabled { get; set; } = true;
        public event EventHandler Activated;

        internal virtual void Activate()
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NativeCheckboxItem : NativeItem
    {
        private bool _checked;

        public NativeCheckboxItem(string title, string description, bool check) : base(title, description, "")
        {
            _checked = check;
        }

        // Raised whenever Checked changes, by the player or by code
        public event EventHandler CheckboxChanged;

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                CheckboxChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override void Activate()
        {
            Checked = !Checked;
            base.Activate();
        }
    }

    public class NativeSubmenuItem : NativeItem
    {
        private readonly NativeMenu _menu;

        internal NativeSubmenuItem(NativeMenu menu) : base(menu.Subtitle, "", ">")
        {
            _menu = menu;
        }

        internal override void Activate()
        {
            _menu.Parent.Visible = false;
            _menu.Visible = true;
            base.Activate();
        }
    }
}
