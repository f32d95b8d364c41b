using ZenriLio.Core.Data;
using Rhino;
using Newtonsoft.Json;
using OtlpTrace = OpenTelemetry.Trace;

namespace ZenriLio.Core.Data
{
}
