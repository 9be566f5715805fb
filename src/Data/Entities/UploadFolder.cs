using System;

namespace Valdazo.Data.Entities;

public class UploadFolder {
	public int Id { get; set; }
	public string Path { get; set; } = "";
	/// <summary>
	/// JSON-массив ID подключений, выключенных для этой папки.
	/// </summary>
	public string DisabledConnectionIdsJson { set; get; } = "[]";
	/// <summary>
	/// Stays null while failures have never been dismissed for this folder.
	/// </summary>
	public DateTime? FailuresDismissedAt { get; set; }
}
