namespace Lorsabex.Core.Diagnostics;
