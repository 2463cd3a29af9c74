/*
 * Lets the user choose an RGB colour plus a separate W byte, keeping a colour picker, four sliders
 * and four text boxes in step. The _updating flag is raised while one side writes to the other, so
 * the receiving handler returns at once instead of echoing the change back. Sliders hold the
 * values: typed text is parsed into them, text boxes are refreshed from them, and OK copies them
 * into the Picked properties. W has no link to the picker.
 */
using System.Windows;

namespace CueDirector.Views;

public partial class LightingColorPickerDialog : Window
{
    // Flag to prevent recursive updates between sliders and picker
    private bool _updating;

    // Output properties
    public byte PickedR { get; private set; }
    /// <summary>
    /// Like PickedR, these are written only in BtnOk_Click, so they stay 0 after Cancel.
    /// </summary>
    public byte PickedG { get; private set; }
    public byte PickedB { get; private set; }
    public byte PickedW { get; private set; }

    public LightingColorPickerDialog(byte r = 255, byte g = 255, byte b = 255, byte w = 0)
    {
        InitializeComponent();

        // The flag stays raised for the whole initialisation so slider changes made here do not
        // rewrite the picker colour.
        _updating = true;
        Picker.Color     = System.Windows.Media.Color.FromRgb(r, g, b);
        SliderR.Value    = r;
        SliderG.Value    = g;
        SliderB.Value    = b;
        SliderW.Value    = w;
        _updating        = false;

        // Needed because the guarded slider handlers returned before refreshing the text.
        RefreshRGBText();
        RefreshWText();
    }

    // Picker -> sliders

    private void Picker_ColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color> e)
    {
        if (_updating) return;
        _updating = true;
        SliderR.Value = e.NewValue.R;
        SliderG.Value = e.NewValue.G;
        SliderB.Value = e.NewValue.B;
        _updating = false;
        // Refreshed after the guard is lowered, since the slider handler skipped its own refresh
        // while the flag was up.
        RefreshRGBText();
    }

    // Sliders -> picker

    private void SliderRGB_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating) return;
        _updating = true;
        Picker.Color = System.Windows.Media.Color.FromRgb(
            (byte)SliderR.Value,
            (byte)SliderG.Value,
            (byte)SliderB.Value);
        _updating = false;
        RefreshRGBText();
    }

    private void SliderW_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => RefreshWText();

    // Click outside (LostFocus) or Enter (KeyDown) -> apply typed value

    private void TxtRGB_LostFocus(object sender, RoutedEventArgs e) => CommitRGBText();

    private void TxtRGB_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return)
            CommitRGBText();
    }

    private void CommitRGBText()
    {
        SetSliderFromText(TxtR, SliderR);
        SetSliderFromText(TxtG, SliderG);
        SetSliderFromText(TxtB, SliderB);
    }

    private void TxtW_LostFocus(object sender, RoutedEventArgs e) => SetSliderFromText(TxtW, SliderW);

    private void TxtW_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return)
            SetSliderFromText(TxtW, SliderW);
    }

    private static void SetSliderFromText(System.Windows.Controls.TextBox txt, System.Windows.Controls.Slider slider)
    {
        // byte.TryParse rejects anything outside 0 to 255, so typing "300" or "abc" puts the text
        // back to the slider's current value, e.g. "128".
        if (byte.TryParse(txt.Text.Trim(), out byte val))
            slider.Value = val;
        else
            txt.Text = ((byte)slider.Value).ToString();
    }

    // Slider -> TextBox

    private void RefreshRGBText()
    {
        // The cast truncates, so a slider value of 127.9 shows as 127.
        TxtR.Text = ((byte)SliderR.Value).ToString();
        TxtG.Text = ((byte)SliderG.Value).ToString();
        TxtB.Text = ((byte)SliderB.Value).ToString();
    }

    private void RefreshWText() => TxtW.Text = ((byte)SliderW.Value).ToString();

    // OK / Cancel

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        PickedR = (byte)SliderR.Value;
        PickedG = (byte)SliderG.Value;
        PickedB = (byte)SliderB.Value;
        PickedW = (byte)SliderW.Value;
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;
}
