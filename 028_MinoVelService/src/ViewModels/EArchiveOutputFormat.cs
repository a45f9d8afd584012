/*
 * Selects the output format for archive data: JSON, CSV or Excel.
 */
namespace MinoVel.Service.ViewModels
{
    public enum EArchiveOutputFormat
    {
        Json,
        Csv,
        Excel
    }
}
