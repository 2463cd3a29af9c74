using System.Windows.Controls;
using System.Windows.Input;

namespace CueDirector.Views;

// Masked seconds-and-tenths input. Digits fill right-to-left like the M:SS advance box of
// MediaSelectorPanel ("125" -> "12.5"); Backspace/Delete pulls the last digit off, Enter
// clears focus. The digit buffer lives in the caller's field (getDigits / setDigits), and only
// input events are hooked, so code may still assign Text directly.
public static class MaskedTimeInput
{
    private const int MaxDigits = 4; // 999.9 s

    public static void AttachTenths(TextBox box, Func<string> getDigits, Action<string> setDigits)
    {
        void Render()
        {
            // The buffer holds tenths: "125" renders as 12.5, and an empty buffer renders as 0.0.
            int tenths = getDigits() is { Length: > 0 } digits ? int.Parse(digits) : 0;
            box.Text = (tenths / 10.0).ToString("0.0"); // current culture, as the reader parses it
            box.CaretIndex = box.Text.Length;
        }

        box.GotFocus += (_, _) =>
        {
            // Focus starts a new entry. The old text stays, selected, until the first digit or
            // Backspace replaces it.
            setDigits("");
            box.SelectAll();
        };

        box.PreviewTextInput += (_, e) =>
        {
            e.Handled = true;
            // Pasted or composed text keeps only its digits, so "1a2" adds "12".
            string typed = new(e.Text.Where(char.IsDigit).ToArray());
            if (typed.Length == 0) return;
            string digits = getDigits() + typed;
            // Only the last four digits are kept: typing 5 after "1234" gives "2345", which is
            // 234.5.
            setDigits(digits.Length > MaxDigits ? digits[^MaxDigits..] : digits);
            Render();
        };

        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Back or Key.Delete)
            {
                string digits = getDigits();
                if (digits.Length > 0) setDigits(digits[..^1]);
                Render();
                e.Handled = true;
            }
            else if (e.Key == Key.Space)
            {
                e.Handled = true; // a space never reaches PreviewTextInput
            }
            else if (e.Key == Key.Enter)
            {
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        };
    }
}
