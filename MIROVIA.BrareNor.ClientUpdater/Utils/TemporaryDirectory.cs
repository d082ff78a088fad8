/*
 * Creates a uniquely named folder under the given base directory and deletes it recursively on
 * Dispose or finalization, logging instead of throwing on failure.
 */
using System;
using System.IO;

namespace MIROVIA.BrareNor.ClientUpdater.Utils {
	internal class TemporaryDirectory : IDisposable {
		private readonly string _directoryPath;
		private bool _disposed;

		public TemporaryDirectory(string baseDir) {
			// Format "N" gives 32 hex digits without hyphens.
			_directoryPath = Path.Combine(baseDir, Guid.NewGuid().ToString("N"));

			Directory.CreateDirectory(_directoryPath);
		}

		~TemporaryDirectory() {
			Dispose(false);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public string DirPath {
			get {
				return _directoryPath;
			}
		}

		protected virtual void Dispose(bool disposing) {
			if (_disposed) {
				return;
			}

			try {
				if (Directory.Exists(_directoryPath)) {
					Directory.Delete(_directoryPath, true);
				}

			}
			catch(Exception e) {
				MIROVIA.BrareNor.SystemInformation.Common.Logger.LoggingService.GetInstance().PrintErrLog(e);
			}

			// Set even when deletion failed, so it is never retried.
			_disposed = true;
		}
	}
}
