// Stand-in for the MetroFramework control library, which no package registry here serves: each
// control is the Windows Forms control it stands for, with only the members this program uses.
namespace MetroFramework {
    public enum MetroThemeStyle { Default, Light, Dark }
}

namespace MetroFramework.Forms {
    using MetroFramework.Components;
    using System.Windows.Forms;

    public class MetroForm : Form {
        private MetroStyleManager styleManager;

        public MetroStyleManager StyleManager {
            get { return styleManager; }
            set {
                styleManager = value;
                styleManager.Owner = this;
            }
        }
    }
}

namespace MetroFramework.Controls {
    using MetroFramework.Forms;
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class MetroButton : Button { }

    public class MetroLabel : Label { }

    public class MetroPanel : Panel { }

    public class MetroCheckBox : CheckBox { }

    public class MetroListView : ListView { }

    public class MetroTabPage : TabPage { }

    public class MetroProgressBar : ProgressBar { }

    public class MetroProgressSpinner : ProgressBar {
        public MetroProgressSpinner() {
            Style = ProgressBarStyle.Marquee;
        }
    }

    public class MetroTabControl : TabControl {
        // A page shown later takes the theme in force.
        protected override void OnControlAdded(ControlEventArgs e) {
            base.OnControlAdded(e);
            var form = FindForm() as MetroForm;
            if (form != null && form.StyleManager != null)
                form.StyleManager.Theme = form.StyleManager.Theme;
        }
    }

    // With UseCustomForeColor the text takes the box's own ForeColor, else the theme's text colour.
    public class MetroTextBox : TextBox {
        private bool useCustomForeColor;

        public bool UseCustomForeColor {
            get { return useCustomForeColor; }
            set {
                useCustomForeColor = value;
                OnForeColorChanged(EventArgs.Empty);
            }
        }

        public override Color ForeColor {
            get { return useCustomForeColor || Parent == null ? base.ForeColor : Parent.ForeColor; }
            set { base.ForeColor = value; }
        }
    }

    public class MetroComboBox : ComboBox {
        private bool useCustomForeColor;

        public bool UseCustomForeColor {
            get { return useCustomForeColor; }
            set {
                useCustomForeColor = value;
                OnForeColorChanged(EventArgs.Empty);
            }
        }

        public override Color ForeColor {
            get { return useCustomForeColor || Parent == null ? base.ForeColor : Parent.ForeColor; }
            set { base.ForeColor = value; }
        }
    }
}

namespace MetroFramework.Components {
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class MetroStyleManager : Component {
        private MetroThemeStyle theme;

        internal Form Owner { get; set; }

        // Recolours the owning form and every control on it: Dark is light text on black, the
        // others dark text on white. Text boxes and combo boxes take the text colour of their parent.
        public MetroThemeStyle Theme {
            get { return theme; }
            set {
                theme = value;
                if (Owner == null)
                    return;
                Owner.ForeColor = theme == MetroThemeStyle.Dark ? Color.Gainsboro : Color.Black;
                Restyle(Owner, theme == MetroThemeStyle.Dark ? Color.FromArgb(17, 17, 17) : Color.White);
            }
        }

        private static void Restyle(Control control, Color backColor) {
            control.BackColor = backColor;
            foreach (Control child in control.Controls)
                Restyle(child, backColor);
        }
    }
}
