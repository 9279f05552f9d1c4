/*
 * Enums classifying where a file lives on disk, the summarized status shown to the user, and
 * client JAR hash check results.
 */
namespace CalraRex.Scanner.Core.Model;

public enum LocationClass
{
    Unknown, WindowsSystem, ProgramFiles, JavaHome, GameDirectory, LauncherDirectory,
    Temp, Downloads, Desktop, AppDataRoaming, AppDataLocal, UserProfile, ProgramData, Other,
}

public enum DisplayStatus { Limpio, Revisar, IndicadoresEncontrados }
public enum ClientJarStatus { Match, Mismatch, MissingJar, NoManifestHash, Unreadable }
