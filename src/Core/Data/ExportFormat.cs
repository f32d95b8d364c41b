/*
 * Formats the create command can export: glTF binary or DAT.
 */
using ZenriLio.Core.Data;
using Rhino;
using Newtonsoft.Json;

namespace ZenriLio.Core.Data
{
    public enum ExportFormat
    {
        Glb,
        Dat
    }
}
