/*
 * Serves as the portal's entry point for the sales-rank page. SubSysLogin records this instance in
 * the static GlobalParameters.gLoginable, and CallFunction embeds a new MyNetUserControl for the
 * menu id, titled with the report name.
 */
using UFIDA.U8.Portal.Proxy.supports;
using UFIDA.U8.Portal.Proxy.editors;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor.RptSaleRank
{
    public class MyLoginable4SaleRank : NetLoginable
    {
        public static class GlobalParameters
        {
            private static MyLoginable4SaleRank _myLoginable = null;
            public static MyLoginable4SaleRank gLoginable
            {
                get { return _myLoginable; }
                set { _myLoginable = value; }
            }
        }

        public override object CallFunction(string cMenuId, string cMenuName, string cAuthId, string cCmdLine)
        {
            INetUserControl uc = new MyNetUserControl();
            uc.Title = "商品销售排行";
            this.ShowEmbedControl(uc, cMenuId, true);
            return null;
        }

        public override bool SubSysLogin()
        {
            // This must run before MyNetUserControl.CreateControl, which reads the login through
            // gLoginable and throws while it is still null.
            GlobalParameters.gLoginable = this;
            return base.SubSysLogin();
        }

        public override bool SubSysLogOff()
        {
            return base.SubSysLogOff();
        }
    }
}
