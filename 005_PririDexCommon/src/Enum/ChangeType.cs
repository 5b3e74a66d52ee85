namespace PririDex.Common.Enum;

public enum ChangeType
{
    Undefined = 0,
    Created = 1,
    Deleted = 2,
    Updated = 4,
    Dependency = 8,
    Permission = 16,
    Locking = 32,
    Revision = 64,
    /// <summary>
    /// None is 128, not zero; Undefined is the zero value, so a test for None must compare to 128.
    /// </summary>
    None = 128,
    TreeIndexChanged = 256, // Speziell auf den Tree ausgelegt
    MultiChange = 512,      // Es wurden mehrere Elemente verändert
    MultiDeleteStarted = 1024,  // Delete für mehrere Elemente gestartet
    MultiDeleteEnded = 2048,    // Delete für mehrere Elemente beendet
    SelectObject = 4096,        // Selection of an object (known from linked data)

    // Names other callers use.
    Change = Updated,
    Value = Updated,
    ChildInserted = Created,
}
