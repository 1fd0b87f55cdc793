using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Lorsabex.Core.Application;
using Lorsabex.Updates;
using Velopack;
using Velopack.Exceptions;

namespace Lorsabex.App.Windows.Services;

public enum AppControlActionOutcome
{
    NoAction,
    OpenedExternalAction,
    AppliedInPlaceUpdate
}
