using System.Drawing;
using System.Windows.Forms;

namespace Patch.Management.ClientSystemTray;

/// <summary>
/// Paints the tray's menu in the palette's colours. Items tagged "info" (the status lines) are written in the
/// secondary text colour.
/// </summary>
internal static class TrayMenuTheme
{
    public static void Apply(TrayMenuStrip menu, TrayPalette palette)
    {
        menu.Renderer = new Renderer(palette);
        menu.BackColor = palette.Surface;
        menu.ForeColor = palette.Text;
        foreach (ToolStripItem item in menu.Items)
            item.ForeColor = Equals(item.Tag, "info") ? palette.Text2 : palette.Text;
    }

    sealed class Renderer(TrayPalette palette) : ToolStripProfessionalRenderer(new Colours(palette))
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = Equals(e.Item.Tag, "info") ? palette.Text2 : palette.Text;
            base.OnRenderItemText(e);
        }
    }

    sealed class Colours(TrayPalette palette) : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => palette.Surface;
        public override Color ImageMarginGradientBegin => palette.Surface;
        public override Color ImageMarginGradientMiddle => palette.Surface;
        public override Color ImageMarginGradientEnd => palette.Surface;
        public override Color MenuBorder => palette.Stroke;
        public override Color MenuItemBorder => palette.ControlHover;
        public override Color MenuItemSelected => palette.ControlHover;
        public override Color MenuItemSelectedGradientBegin => palette.ControlHover;
        public override Color MenuItemSelectedGradientEnd => palette.ControlHover;
        public override Color MenuItemPressedGradientBegin => palette.ControlPressed;
        public override Color MenuItemPressedGradientEnd => palette.ControlPressed;
        public override Color SeparatorDark => palette.Stroke;
        public override Color SeparatorLight => palette.Surface;
    }
}
