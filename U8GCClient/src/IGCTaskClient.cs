using System;
using System.Runtime.InteropServices;

using U8Login;

namespace U8GCClient
{
    #region 协调客户端
    /// <summary>
    /// 协调客户端
    /// </summary>
    [Guid("5C49206B-2FF1-4260-BE33-5129877F76F4")]
    public interface IGCTaskClient
    {
        /// <summary>
        /// 注册协同任务
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message"></param>
        /// <returns>是否成功</returns>
        bool Register(clsLogin login, string voucherInfo, out string message);

        /// <summary>
        /// 同意（终审）
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message"></param>
        /// <returns>是否成功</returns>
        bool Submit(clsLogin login, string voucherInfo, out string message);

        /// <summary>
        /// 废止
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message"></param>
        /// <returns>是否成功</returns>
        bool Abort(clsLogin login, string voucherInfo, out string message);

        /// <summary>
        /// 回退
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message"></param>
        /// <param name="force">强制标志：如果为false，不允许回退已经完成协同的单据；否则，可以对已经完成协同的单据回退</param>
        /// <returns>是否成功</returns>
        bool Rollback(clsLogin login, string voucherInfo, out string message, bool force = false);

        /// <summary>
        /// 恢复被废止的任务
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message"></param>
        /// <returns>是否成功</returns>
        bool Resume(clsLogin login, string voucherInfo, out string message);

        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message">消息</param>
        /// <returns>协调任务状态</returns>
        string GetStatus(clsLogin login, string voucherInfo, out string message);

        /// <summary>
        /// 单据是否为集团协调单据
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message">消息</param>
        /// <returns>是否为集团协调单据</returns>
        bool IsGCVoucher(clsLogin login, string voucherInfo, out string message);

        /// <summary>
        /// 根据任务ID强制重置协同任务
        /// </summary>
        /// <param name="login"></param>
        /// <param name="taskId"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        bool Reset(clsLogin login, int taskId, out string message);
    }

    #endregion
}
