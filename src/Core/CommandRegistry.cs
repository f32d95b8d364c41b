using ZenriLio.Commands;
using Rhino;
using Eto.Forms;

namespace ZenriLio.Core
{
}
