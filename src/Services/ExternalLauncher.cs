using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

public sealed class ExternalLauncher : IExternalLauncher
{
	private readonly ILogger<ExternalLauncher> _logger;

	public ExternalLauncher(ILogger<ExternalLauncher> logger)
	{
		_logger = logger;
	}

	public void Open(string target)
	{
		try
		{
			// Local paths that do not exist are not handed to the OS;
			// absolute non-file URLs skip the check.
			if (!IsUrl(target) && !File.Exists(target))
			{
				_logger.LogWarning("Cannot open {Target}: the file does not exist", target);
				return;
			}

			if (OperatingSystem.IsMacOS())
			{
				// Passing an argument list means spaces in the path need no quoting. Other
				// platforms do nothing.
				Process.Start("open", [target])?.Dispose();
			}
			else if (OperatingSystem.IsWindows())
			{
				// UseShellExecute hands the path or URL to the default app registered with the
				// shell.
				var psi = new ProcessStartInfo(target) { UseShellExecute = true };
				Process.Start(psi)?.Dispose();
			}
			else if (OperatingSystem.IsLinux())
			{
				Process.Start("xdg-open", [target])?.Dispose();
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to open {Target} in the default app", target);
		}
	}

	// Only absolute, non-file URIs are treated as launchable URLs. Everything
	// else (including stray relative paths) goes through the local-path check.
	private static bool IsUrl(string target) =>
		Uri.TryCreate(target, UriKind.Absolute, out var uri) && uri.Scheme != Uri.UriSchemeFile;
}
