/*
 * Portal entry point for the daily cash page. SubSysLogin records this instance in the static
 * GlobalParameters.gLoginable before the base login runs, and MyNetUserControl later takes the
 * login from there. CallFunction opens the page as an embedded MyNetUserControl titled 资金日报 and
 * returns null.
 */
using UFIDA.U8.Portal.Proxy.supports;
using UFIDA.U8.Portal.Framework.Actions;
using UFIDA.U8.Portal.Proxy.Actions;


namespace UFIDA.U8.Portal.GarmeTor.dailyCapital
{
    public class MyLoginable : NetLoginable
    {
        public static class GlobalParameters
        {
            private static MyLoginable _myLoginable;

            public static MyLoginable gLoginable
            {
                get { return _myLoginable; }
                set { _myLoginable = value; }
            }
        }
        public override object CallFunction(string cMenuId, string cMenuName, string cAuthId, string cCmdLine)
        {
            UFIDA.U8.Portal.Proxy.editors.INetUserControl _p = new MyNetUserControl();
            _p.Title = "资金日报";
            this.ShowEmbedControl(_p, cMenuId, true);//embeded显示
            return null;
        }
        public override bool SubSysLogin()
        {
            MyLoginable.GlobalParameters.gLoginable = this;

            return base.SubSysLogin();
        }
        public override bool SubSysLogOff()
        { 
            return base.SubSysLogOff();
        }
      
    }
}
