/*
 * Contract that RBBL implements: LoadFile returns a result dictionary and GetButton builds a
 * toolbar button, both from argument dictionaries.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace RBBL
{
    public interface IBasicInterface
    {
        Dictionary<string, object> LoadFile(Dictionary<string, object> args);
        ToolStripButton GetButton(Dictionary<string, object> args);
    }
}
