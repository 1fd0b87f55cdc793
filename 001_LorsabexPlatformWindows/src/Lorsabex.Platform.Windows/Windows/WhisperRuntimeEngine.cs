using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Diagnostics;
using Lorsabex.Core.Asr.Whisper;

namespace Lorsabex.Platform.Windows.Whisper;
