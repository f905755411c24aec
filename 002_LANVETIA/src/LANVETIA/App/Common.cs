/*
 * Holds the application's colour palette as mutable static fields and pushes it onto WinForms
 * controls, plus a menu renderer that paints from the same palette. SetPalette switches every
 * palette field except PrimaryBlue between a light and a dark set; Apply then walks a control tree
 * recursively, copying the current colours onto each control, button and menu item, so it has to
 * run again after a palette change. The renderer, its colour table and the list owner-draw handler
 * read DarkTheme while painting, so those parts follow a palette change on their next repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace LANVETIA.App
{
    // 共通パレット
    internal static class DarkTheme
    {
        /// <summary>
        /// Read by StyleButton to pick the foreground of non-accent buttons.
        /// </summary>
        public static bool IsLight { get; private set; }

        public static void SetPalette(bool light)
        {
            IsLight = light;
            WindowBg = ColorTranslator.FromHtml(light ? "#f1f3f5" : "#1e1e1e");
            PanelBg = ColorTranslator.FromHtml(light ? "#fafafa" : "#2b2b2b");
            MenuHover = ColorTranslator.FromHtml(light ? "#dce8fa" : "#3a3a3a");
            MenuPressed = ColorTranslator.FromHtml(light ? "#cbdcf5" : "#4a4a4a");
            Border = ColorTranslator.FromHtml(light ? "#b8bdc5" : "#444");
            BorderDark = ColorTranslator.FromHtml(light ? "#aeb5c0" : "#222");
            Text = ColorTranslator.FromHtml(light ? "#24282e" : "#d0d0d0");
            TextBright = ColorTranslator.FromHtml(light ? "#15191f" : "#e0e0e0");
            TextDim = ColorTranslator.FromHtml(light ? "#59616d" : "#888");
            ListBg = ColorTranslator.FromHtml(light ? "#ffffff" : "#333");
            // ListBorder and ButtonHover become aliases of Border and MenuHover here, so after any
            // call they no longer hold the #555 set by their initializers.
            ListBorder = Border;
            ButtonBg = ColorTranslator.FromHtml(light ? "#e6e9ee" : "#444");
            ButtonHover = MenuHover;
            StatusBg = ColorTranslator.FromHtml(light ? "#e8ebef" : "#252526");
            ImageBg = ColorTranslator.FromHtml(light ? "#d7dbe0" : "#222");
            TitleBg = ColorTranslator.FromHtml(light ? "#e1e5eb" : "#333");
        }

        /// <summary>
        /// Shared by both palettes; accent buttons and selected list rows use it.
        /// </summary>
        public static Color PrimaryBlue = ColorTranslator.FromHtml("#0033A0");
        /// <summary>
        /// These initial values are the dark set, in effect until SetPalette is first called.
        /// </summary>
        public static Color WindowBg = ColorTranslator.FromHtml("#1e1e1e");
        public static Color PanelBg = ColorTranslator.FromHtml("#2b2b2b");
        public static Color MenuHover = ColorTranslator.FromHtml("#3a3a3a");
        public static Color MenuPressed = ColorTranslator.FromHtml("#4a4a4a");
        public static Color Border = ColorTranslator.FromHtml("#444");
        public static Color BorderDark = ColorTranslator.FromHtml("#222");
        public static Color Text = ColorTranslator.FromHtml("#d0d0d0");
        public static Color TextBright = ColorTranslator.FromHtml("#e0e0e0");
        public static Color TextDim = ColorTranslator.FromHtml("#888");
        public static Color ListBg = ColorTranslator.FromHtml("#333");
        public static Color ListBorder = ColorTranslator.FromHtml("#555");
        public static Color ButtonBg = ColorTranslator.FromHtml("#444");
        public static Color ButtonHover = ColorTranslator.FromHtml("#555");
        public static Color StatusBg = ColorTranslator.FromHtml("#252526");
        public static Color ImageBg = ColorTranslator.FromHtml("#222");
        public static Color TitleBg = ColorTranslator.FromHtml("#333");

        public static void Apply(Control control)
        {
            // Colours are applied in layers: every control first gets panel colours (MagnifierView
            // gets ImageBg), then buttons and input controls override them.
            control.BackColor = control is MagnifierView ? ImageBg : PanelBg;
            control.ForeColor = Text;
            if (control is ButtonBase b)
            {
                // The "accent" tag is written by StyleButton, so a button styled as accent once
                // keeps its accent colours when Apply runs again.
                bool accent = b.Tag as string == "accent";
                // Plain check boxes get StyleCheck, radio buttons StyleRadio, and everything else,
                // including push-style check boxes, StyleButton; the pressed colour is then set
                // for push-style check boxes only.
                if (b is CheckBox chk && chk.Appearance != Appearance.Button) StyleCheck(chk);
                else if (b is RadioButton rb) StyleRadio(rb);
                else StyleButton(b, accent);
                if (b is CheckBox cb && cb.Appearance == Appearance.Button) cb.FlatAppearance.CheckedBackColor = MenuPressed;
            }
            // Runs after the generic colouring so list and input controls end up with ListBg.
            if (control is ListBox || control is TextBoxBase || control is NumericUpDown || control is ComboBox)
            {
                control.BackColor = ListBg;
            }
            if (control is ToolStrip ts)
            {
                // A new renderer is attached per call; item colours are fixed at apply time, while
                // the renderer reads the palette when painting.
                ts.Renderer = new DarkMenuRenderer();
                ApplyItems(ts.Items);
            }
            if (control.ContextMenuStrip != null)
            {
                control.ContextMenuStrip.Renderer = new DarkMenuRenderer();
                ApplyItems(control.ContextMenuStrip.Items);
            }
            // Recursion covers the whole subtree; Invalidate makes the control repaint with the
            // new colours.
            foreach (Control child in control.Controls) Apply(child);
            control.Invalidate();
        }

        static void ApplyItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                item.BackColor = PanelBg;
                item.ForeColor = TextBright;
                // Drop-down items recurse so nested submenus also get the renderer and colours.
                if (item is ToolStripDropDownItem dd)
                {
                    dd.DropDown.Renderer = new DarkMenuRenderer();
                    ApplyItems(dd.DropDownItems);
                }
            }
        }

        /// <summary>
        /// Each call returns a new Font, so the caller owns the instance.
        /// </summary>
        public static Font UiFont() { return new Font("Segoe UI", 9.75f); }
        public static Font StatusFont() { return new Font("Consolas", 9f); }

        public static void StyleButton(ButtonBase b, bool accent = false)
        {
            if (accent) b.Tag = "accent";
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = BorderDark;
            b.BackColor = accent ? PrimaryBlue : ButtonBg;
            // White text on accent buttons and on every dark-palette button; light-palette
            // non-accent buttons use Text on ButtonBg.
            b.ForeColor = (accent || !IsLight) ? Color.White : Text;
            b.FlatAppearance.MouseOverBackColor = accent ? ColorTranslator.FromHtml("#0044D0") : ButtonHover;
            b.FlatAppearance.MouseDownBackColor = accent ? ColorTranslator.FromHtml("#002280") : MenuPressed;
            b.Cursor = Cursors.Hand;
            // Height only grows to at least 30 and is never reduced.
            b.Height = Math.Max(b.Height, 30);
            b.Font = UiFont();
        }

        public static void StyleList(ListBox lb)
        {
            lb.BorderStyle = BorderStyle.FixedSingle;
            lb.BackColor = ListBg;
            lb.ForeColor = Text;
            // Owner draw lets rows use palette colours and a taller fixed height.
            lb.DrawMode = DrawMode.OwnerDrawFixed;
            // Row height is 1.75 font heights rounded up, never below 30: a 20-pixel font height
            // would give 35.
            lb.ItemHeight = Math.Max(30, (int)Math.Ceiling(UiFont().GetHeight() * 1.75f));
            lb.DrawItem += (s, e) =>
            {
                // The index is -1 when an empty list is drawn, so nothing is painted.
                if (e.Index < 0) return;
                bool sel = (e.State & DrawItemState.Selected) != 0;
                // Selection takes precedence over hot-tracking, which takes precedence over the
                // plain list background.
                using (var b = new SolidBrush(sel ? PrimaryBlue : ((e.State & DrawItemState.HotLight) != 0 ? ButtonHover : ListBg)))
                    e.Graphics.FillRectangle(b, e.Bounds);
                // Text is inset 6 pixels from the left edge and 2 from the right edge of the row.
                using (var t = new SolidBrush(sel ? Color.White : Text))
                using (var font = UiFont())
                    e.Graphics.DrawString(ItemText(lb, e.Index), font, t, new RectangleF(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), StringFormat.GenericDefault);
            };
        }

        /// <summary>
        /// Null items draw as empty text.
        /// </summary>
        static string ItemText(ListBox lb, int i) { object o = lb.Items[i]; return o != null ? o.ToString() : ""; }

        public static void StyleCheck(CheckBox cb)
        {
            cb.ForeColor = Text;
            cb.BackColor = PanelBg;
            cb.Font = UiFont();
            cb.FlatStyle = FlatStyle.Standard;
            // Push-style check boxes are restyled as buttons, which sets FlatStyle back to Flat.
            if (cb.Appearance == Appearance.Button)
            {
                StyleButton(cb, false);
                cb.FlatAppearance.CheckedBackColor = MenuPressed;
            }
        }
        public static void StyleRadio(RadioButton rb) { rb.ForeColor = Text; rb.BackColor = PanelBg; rb.Font = UiFont(); }
        public static void StyleLabel(Label l, bool dim) { l.ForeColor = dim ? TextDim : Text; l.BackColor = PanelBg; l.Font = UiFont(); }
    }

    // ダーク メニューレンダラ
    internal class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        public DarkMenuRenderer() : base(new DarkColorTable()) { }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Fills the item's full area; pressed beats hover, and otherwise the panel colour is
            // used.
            var r = new Rectangle(Point.Empty, e.Item.Size);
            using (var b = new SolidBrush(e.Item.Pressed ? DarkTheme.MenuPressed : (e.Item.Selected ? DarkTheme.MenuHover : DarkTheme.PanelBg)))
                e.Graphics.FillRectangle(b, r);
        }

        /// <summary>
        /// Forces TextBright for all item text, regardless of each item's ForeColor.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = DarkTheme.TextBright; base.OnRenderItemText(e); }

        /// <summary>
        /// Every property returns the current DarkTheme value, so both light and dark palettes
        /// paint through this one table.
        /// </summary>
        class DarkColorTable : ProfessionalColorTable
        {
            public override Color MenuStripGradientBegin { get { return DarkTheme.PanelBg; } }
            public override Color MenuStripGradientEnd { get { return DarkTheme.PanelBg; } }
            public override Color MenuBorder { get { return DarkTheme.Border; } }
            public override Color MenuItemSelected { get { return DarkTheme.MenuHover; } }
            public override Color MenuItemSelectedGradientBegin { get { return DarkTheme.MenuHover; } }
            public override Color MenuItemSelectedGradientEnd { get { return DarkTheme.MenuHover; } }
            public override Color MenuItemPressedGradientBegin { get { return DarkTheme.MenuPressed; } }
            public override Color MenuItemPressedGradientEnd { get { return DarkTheme.MenuPressed; } }
            public override Color MenuItemBorder { get { return DarkTheme.Border; } }
            public override Color ToolStripDropDownBackground { get { return DarkTheme.PanelBg; } }
            public override Color ImageMarginGradientBegin { get { return DarkTheme.PanelBg; } }
            public override Color ImageMarginGradientMiddle { get { return DarkTheme.PanelBg; } }
            public override Color ImageMarginGradientEnd { get { return DarkTheme.PanelBg; } }
            public override Color SeparatorDark { get { return DarkTheme.Border; } }
            public override Color SeparatorLight { get { return DarkTheme.Border; } }
        }
    }

}
