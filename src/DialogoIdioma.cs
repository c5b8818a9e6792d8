/*
 * Modal dialog that asks the player to choose the game language, Spanish or English. The
 * constructor seeds Elegido from the preselection, so any value other than "en" falls back to
 * "es". Clicking either button overwrites Elegido with that button's code and sets DialogResult to
 * OK, which ends a ShowDialog call. Callers then read Elegido.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelneLor;

internal sealed class DialogoIdioma : Form
{
    public string Elegido;

    public DialogoIdioma(string preseleccion)
    {
        Elegido = preseleccion == "en" ? "en" : "es";
        Text = "Ember Realm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(13, 10, 8);
        ForeColor = Color.FromArgb(243, 233, 216);
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // The bounds below are written in 96 DPI pixels, so on a 144 DPI screen the 460×220 client
        // area scales to about 690×330.
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(460, 220);

        var q = new Label
        {
            Bounds = new Rectangle(20, 18, 420, 30),
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Color.FromArgb(232, 194, 122),
            Text = "Idioma del juego / Game language"
        };
        Controls.Add(q);

        var nota = new Label
        {
            Bounds = new Rectangle(20, 54, 420, 40),
            ForeColor = Color.FromArgb(201, 184, 156),
            Text = "Podrás cambiarlo después en los ajustes del launcher." + Environment.NewLine +
                   "You can change it later in the launcher settings."
        };
        Controls.Add(nota);

        var es = Opcion(new Rectangle(20, 108, 200, 56), "Español", "es");
        var en = Opcion(new Rectangle(240, 108, 200, 56), "English", "en");
        // The preselected button is both the Enter target and focused once the form is shown, so
        // pressing Enter confirms the default language.
        AcceptButton = Elegido == "en" ? en : es;
        Shown += (_, _) => (Elegido == "en" ? en : es).Focus();
    }

    private Button Opcion(Rectangle r, string texto, string codigo)
    {
        var b = new Button
        {
            Bounds = r,
            Text = texto,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(24, 19, 15),
            ForeColor = Color.FromArgb(243, 233, 216),
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(232, 194, 122);
        // The lambda captures codigo, so each button writes its own language code into Elegido.
        b.Click += (_, _) =>
        {
            Elegido = codigo;
            DialogResult = DialogResult.OK;
        };
        Controls.Add(b);
        return b;
    }
}
