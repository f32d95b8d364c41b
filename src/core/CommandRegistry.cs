using ZenriLio.Commands;
using ZenriLio.Tool;
using Rhino;
using Eto.Forms;

namespace ZenriLio.Core
{
}
