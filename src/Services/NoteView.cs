/*
 * Declares three note views as an enum: Active, Archived and Trash.
 */
namespace Notizi.Services;

public enum NoteView { Active, Archived, Trash }
