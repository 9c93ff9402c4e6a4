// Stands in for the host program's plug-in API (Brarovo.Front.Api): dialogs and the view manager.
using System.Collections.Generic;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.Data.View
{
    public class ExtendedInputDialogSettings
    {
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
    }

    public class InputDialogResult { }

    public class PhoneInputDialogResult : InputDialogResult
    {
        public string PhoneNumber { get; set; }
    }
}

namespace Brarovo.Front.Api.UI
{
    /// <summary>The host's dialogs. Null answers mean the user cancelled.</summary>
    public interface IViewManager
    {
        int? ShowChooserPopup(string title, IReadOnlyList<string> items);
        string ShowKeyboard(string caption, string initialText);
        void ShowErrorPopup(string message);
        InputDialogResult ShowExtendedInputDialog(string caption, string hint, ExtendedInputDialogSettings settings);
    }
}
