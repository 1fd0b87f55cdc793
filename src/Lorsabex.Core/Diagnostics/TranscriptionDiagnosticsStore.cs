using Lorsabex.Core.Asr;

namespace Lorsabex.Core.Diagnostics;
