/*
 * Declares four split modes: SingleNote, and ByHeading1 through ByHeading3.
 */
namespace Notizi.Services;

public enum SplitMode { SingleNote, ByHeading1, ByHeading2, ByHeading3 }
