using System.Security.Cryptography;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>
/// The files Excel works with, behind a testable seam: existence, reservation,
/// folders and file hashes.
/// </summary>
public interface IExcelFiles
{
    bool Exists(string path);
    /// <summary>
    /// False means the path wasn't reserved; a reservation that succeeded is undone with
    /// ReleaseReservation.
    /// </summary>
    bool TryReserve(string path);
    void ReleaseReservation(string path);
    void CreateDirectory(string path);
    bool IsXlsx(string path);
    string HashOf(string path);
}
