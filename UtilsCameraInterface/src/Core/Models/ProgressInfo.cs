namespace Utils.CameraInterface.Core.Models;

/// <summary>
/// Represents progress status for download operations.
/// </summary>
public class ProgressInfo
{
    /// <summary>
    /// Gets or sets total file count in the operation.
    /// </summary>
    public int TotalFiles { get; set; }
    
    /// <summary>
    /// Gets or sets completed file count.
    /// </summary>
    public int FilesCompleted { get; set; }
    
    /// <summary>
    /// Gets or sets failed file count.
    /// </summary>
    public int FilesFailed { get; set; }
    
    /// <summary>
    /// Gets progress percentage by file count.
    /// </summary>
    public double PercentageFiles => TotalFiles > 0 ? ((double)(FilesCompleted + FilesFailed) / TotalFiles) * 100 : 0;
    
    /// <summary>
    /// Gets or sets total bytes expected across all files.
    /// </summary>
    public long TotalBytes { get; set; }
    
    /// <summary>
    /// Gets or sets transferred bytes across all files.
    /// </summary>
    public long BytesCompleted { get; set; }
    
    /// <summary>
    /// Gets progress percentage by bytes.
    /// </summary>
    public double PercentageBytes => TotalBytes > 0 ? ((double)BytesCompleted / TotalBytes) * 100 : 0;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProgressInfo"/> class.
    /// </summary>
    public ProgressInfo(int totalFiles = 0, long totalBytes = 0)
    {
        // Both totals default to 0, so the percentages stay at 0 until a total is set.
        TotalFiles = totalFiles;
        FilesCompleted = 0;
        FilesFailed = 0;
        TotalBytes = totalBytes;
        BytesCompleted = 0;
    }
}
