/*
 * Lists a file name excluded from upload for one account key.
 */
namespace Valdazo.Data.Entities;

public class UploadExclusion {
	public int Id { get; set; }
	public int UploadFolderId { get; set; }
	public string AccountKey { get; set; } = "";
	public string FileName { get; set; } = "";
}
