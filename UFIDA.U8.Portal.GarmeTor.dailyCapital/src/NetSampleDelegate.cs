/*
 * Implements IActionDelegate with empty Run and SelectionChanged bodies, so actions routed here
 * have no effect.
 */
using System.Windows.Forms;
using UFIDA.U8.Portal.Framework.Actions;
using UFIDA.U8.Portal.Common.Core;


namespace UFIDA.U8.Portal.GarmeTor.dailyCapital
{
    class NetSampleDelegate : IActionDelegate
    {
        public void Run(IAction action)
        {

        }

        public void SelectionChanged(IAction action, ISelection selection)
        {

        }
    }
}
