/*
 * The two stages a folder workspace opens at: metadata and upload.
 */
namespace Valdazo.Models;

public enum WorkspaceStage { Metadata, Upload }
