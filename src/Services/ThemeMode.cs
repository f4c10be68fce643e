/*
 * Declares three theme modes as an enum: System, Light and Dark.
 */
namespace Notizi.Services;

public enum ThemeMode { System, Light, Dark }
