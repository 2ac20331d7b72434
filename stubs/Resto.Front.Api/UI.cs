// Stand-in of the front's Resto.Front.Api SDK: the dialogs the plug-in opens. The host
// (stubs/FrontHost) shows them on the console.
namespace Resto.Front.Api.UI
{
    using Resto.Front.Api.Data.View;

    public enum NumericInputMode { Numpad }

    public class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
        public bool EnableCardSlider { get; set; }
        public string TabTitleBarcode { get; set; }
        public bool EnableBarcode { get; set; }
    }

    public interface IViewManager
    {
        void ShowErrorPopup(string message, string title = null);
        void ShowOkPopup(string title, string message, string okText = null);
        bool ShowYesNoPopup(string title, string message, string yesText, string noText);
        bool? ShowYesNoCancelPopup(string title, string message, string yesText, string noText, string cancelText);
        string ShowKeyboard(string caption);
        IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
    }
}

namespace Resto.Front.Api.Data.View
{
    /// <summary>
    /// What the cashier gave in the extended input dialog; the subclass tells the input's kind.
    /// </summary>
    public interface IInputDialogResult { }

    public class PhoneInputDialogResult : IInputDialogResult
    {
        public string PhoneNumber { get; set; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string Track2 { get; set; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public string Barcode { get; set; }
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public string Result { get; set; }
    }
}
