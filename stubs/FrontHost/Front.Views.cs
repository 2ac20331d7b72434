// Stand-in of the POS front: the dialogs the plug-in opens, on the console. A dialog prints its
// text and choices and reads the answer from the next input line.
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public partial class Front : IViewManager, IReceiptPrinter
    {
        public void ShowErrorPopup(string message, string title = null) => output.WriteLine($"[error] {message}");

        public void ShowOkPopup(string title, string message, string okText = null) => output.WriteLine($"[{title}] {message}");

        public bool ShowYesNoPopup(string title, string message, string yesText, string noText)
        {
            output.WriteLine($"[{title}] {message}\n  1) {yesText}  2) {noText}");
            return input.ReadLine()?.Trim() == "1";
        }

        /// <summary>
        /// 1 is yes, 2 is no, anything else cancels.
        /// </summary>
        public bool? ShowYesNoCancelPopup(string title, string message, string yesText, string noText, string cancelText)
        {
            output.WriteLine($"[{title}] {message}\n  1) {yesText}  2) {noText}  3) {cancelText}");
            var answer = input.ReadLine()?.Trim();
            return answer == "1" ? true : answer == "2" ? false : null;
        }

        public string ShowKeyboard(string caption)
        {
            output.WriteLine($"[{caption}]");
            var text = input.ReadLine()?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// "phone N", "card TRACK2" or "barcode CODE"; any other text is a typed number, an empty
        /// line cancels.
        /// </summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            output.WriteLine($"[{title}] {settings.TabTitlePhone}: phone <number> | {settings.TabTitleBarcode}: card <track 2>, barcode <code> | {settings.TabTitleNumericString}: <number>");
            var line = input.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line))
                return null;
            var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var value = words.Length == 2 ? words[1] : null;
            return words[0] switch
            {
                "phone" when value != null => new PhoneInputDialogResult { PhoneNumber = value },
                "card" when value != null => new CardInputDialogResult { Track2 = value },
                "barcode" when value != null => new BarcodeInputDialogResult { Barcode = value },
                _ => new StringInputDialogResult { Result = line }
            };
        }
    }
}
