/*
 * Lists six screenshot actions; Cancelled is the enum's default zero value.
 */
namespace Notizi.Views;

public enum ScreenshotAction { Cancelled, Clipboard, CurrentNote, NewNote, SaveAs, Edit }
