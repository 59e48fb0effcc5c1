/*
 * Portal entry point for the customer order ranking menu: when the menu is invoked it records the
 * menu id, builds a MyNetUserControl titled for the report and shows it embedded in the portal. At
 * login it stores itself in GlobalParameters.gLoginable, which the embedded page later reads to
 * reach the login.
 */
using UFIDA.U8.Portal.Proxy.Actions;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor.CustomerOrderRank
{
    public class MyLoginable4CustomerOrderRank : UFIDA.U8.Portal.Proxy.supports.NetLoginable
    {
        /// <summary>
        /// Static, so it holds the id of the last menu invoked through any instance.
        /// </summary>
        public static string menuId;

        public override object CallFunction(string cMenuId, string cMenuName, string cAuthId, string cCmdLine)
        {
            UFIDA.U8.Portal.Proxy.editors.INetUserControl myUserControl = new MyNetUserControl();//自定义内嵌页面
            menuId = cMenuId;
            myUserControl.Title = "客户订货排名";
            //使用内嵌页面打开
            base.ShowEmbedControl(myUserControl, cMenuId, true);
            

            return null;
        }

        //注册全局变量gLoginable
        public override bool SubSysLogin()
        {
            // Must run before the page is created, because MyNetUserControl.CreateControl
            // dereferences gLoginable.Login.
            GlobalParameters.gLoginable = this;
            return base.SubSysLogin();
        }

        //注销
        public override bool SubSysLogOff()
        {
            return base.SubSysLogOff();
        }

        public static class GlobalParameters
        {
            public static MyLoginable4CustomerOrderRank gLoginable
            {
                get
                {
                    return _myLoginable;
                }
                set
                {
                    _myLoginable = value;
                }
            }
            private static MyLoginable4CustomerOrderRank _myLoginable = null;
        }
    } 
}
