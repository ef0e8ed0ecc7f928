/*
 * Tells whether a path in the launcher's install pairs names a single file or a whole folder.
 */
namespace SmartGanttConfiguration;

public enum FileType
{
    File,
    Folder
}
