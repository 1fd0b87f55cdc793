/*
 * Declares a launcher that starts an executable with a pipe name and nonce and returns a
 * disposable process handle that can be killed.
 */
using System.IO.Pipes;

namespace Lorsabex.Platform.Windows.Destinations;

internal interface IDestinationHostProcessLauncher
{
    IDestinationHostProcess Start(string executablePath, string pipeName, string nonce);
}

internal interface IDestinationHostProcess : IDisposable
{
    bool HasExited { get; }

    void Kill();
}
