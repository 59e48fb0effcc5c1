/*
 * Sets up and tears down the U8 login context that the archive sync runs under, then drives the
 * sync over all tasks in the new state. Init reads the system database connection and the group
 * main account, logs in a service user and wraps that login in a COM login, then hands the derived
 * connection strings to the shared Entity Context. Reset logs out and releases both logins, and
 * Rebuild does a Reset before logging in again with given credentials. TaskExec.Run builds one
 * context, passes it to each task's execution, and resets it at the end.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using UFSoft.U8.Framework.Login.UI;
using NLog;

namespace peldavik.U8.GC.ArchivesService
{
	/// <summary>
	/// Holds the paired .NET and COM login objects; instances come only from Init or Rebuild's
	/// reuse of an existing one.
	/// </summary>
	internal class TaskContext
	{
		private TaskContext()
		{
		}

		public clsLogin NetLogin {
			get;
			private set;
		}
		public U8Login.clsLogin VBLogin {
			get;
			private set;
		}

		/// <summary>
		/// Returns null, not an exception, when any step fails, after logging the error and undoing
		/// whatever logins were already made.
		/// </summary>
		public static TaskContext Init()
		{
			clsLogin netLogin = null;
			U8Login.clsLogin vbLogin = null;
			try
			{
				string conn = peldavik.U8.GC.Entity.Context.GetSqlConnStr(null, null, "ufsystem");
				if (string.IsNullOrEmpty(conn))
				{
					throw new Exception("档案无法获取默认数据库连接。");
				}
				peldavik.U8.GC.Entity.Context.MainSysConnStr = conn;
				string mainAccount = peldavik.U8.GC.Entity.Data.GroupData.GetMainAccount(conn);
				if (string.IsNullOrEmpty(mainAccount))
				{
					throw new Exception("档案无法获取集团管控主账套。");
				}
				netLogin = new clsLogin();
				// Built-in service account signed in against the local server on the group's main
				// ledger; its password comes from this assembly's settings file.
				bool ok = netLogin.login("DP", "asuser", ServiceUserPassword, "127.0.0.1", "1899-01-01", mainAccount, null, false);
				if (!ok)
				{
					throw new Exception(netLogin.ErrDescript);
				}
				vbLogin = new U8Login.clsLogin();
				if (!vbLogin.ConstructLoginEx(netLogin.userToken, netLogin.GetLoginInfo()))
				{
					throw new Exception("档案构造VBLogin对象失败。");
				}
				// The system-database string is derived from the account data string by swapping
				// only the catalog, so both share server and credentials.
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(vbLogin.UFDataConnstringForNet);
				builder.InitialCatalog = "ufsystem";
				peldavik.U8.GC.Entity.Context.Init(vbLogin.UFDataConnstringForNet, builder.ConnectionString, vbLogin.UfDbName);
				log.Info("档案服务环境初始化成功。");
				return new TaskContext
				{
					NetLogin = netLogin,
					VBLogin = vbLogin
				};
			}
			catch (Exception ex)
			{
				log.Error(string.Format("档案初始化服务环境错误：{0}", ex));
				// What was already logged in is logged out and released as Reset does.
				new TaskContext
				{
					NetLogin = netLogin,
					VBLogin = vbLogin
				}.Reset();
			}
			return null;
		}

		/// <summary>
		/// Failures are logged as warnings and never thrown; NetLogin keeps its shut-down object,
		/// while VBLogin is cleared.
		/// </summary>
		public void Reset()
		{
			try
			{
				try
				{
					if (this.NetLogin != null)
					{
						// The sub-login is logged out only when a task id exists for it, as after
						// Rebuild's SubLogin; Init never takes one.
						if (!string.IsNullOrEmpty(this.NetLogin.GetTaskID("DP")))
						{
							this.NetLogin.SubLogout("DP");
						}
						this.NetLogin.ShutDown();
					}
				}
				finally
				{
					// The COM login is released even when the .NET logout threw.
					if (this.VBLogin != null)
					{
						// Release the COM object at once so the login is not held until the
						// finalizer runs; the managed login object has nothing to release.
						if (Marshal.IsComObject(this.VBLogin)) Marshal.ReleaseComObject(this.VBLogin);
						this.VBLogin = null;
					}
				}
			}
			catch (Exception ex)
			{
				log.Warn(string.Format("档案注销登录对象异常：{0}", ex));
			}
		}

		/// <summary>
		/// Unlike Init, this also takes a sub-login and passes its task id to the COM login; errors
		/// are thrown to the caller.
		/// </summary>
		public void Rebuild(string appserver, string account, string date, string user, string pwd)
		{
			this.Reset();
			// An empty user falls back to the built-in service account and its configured
			// password, ignoring the given pwd.
			if (string.IsNullOrEmpty(user))
			{
				user = "asuser";
				pwd = ServiceUserPassword;
			}
			this.NetLogin = new clsLogin();
			bool ok = this.NetLogin.login("DP", user, pwd, appserver, date, account, null, false);
			if (!ok)
			{
				throw new Exception(this.NetLogin.ErrDescript);
			}
			this.NetLogin.SubLogin("DP");
			this.VBLogin = new U8Login.clsLogin();
			if (!this.VBLogin.ConstructLoginEx(this.NetLogin.userToken, this.NetLogin.GetLoginInfo()))
			{
				throw new Exception("构造VBLogin对象失败。");
			}
			string taskId = this.NetLogin.GetTaskID("DP");
			this.VBLogin.set_TaskId(ref taskId);
			log.Info(string.Format("服务登录上下文重新构造成功：AppServer={0},Account={1}", appserver, account));
		}

		/// <summary>
		/// Password of the built-in service account asuser: appSettings key asuserPassword of
		/// peldavik.U8.GC.ArchivesService.dll.config beside this assembly.
		/// </summary>
		private static string ServiceUserPassword
		{
			get
			{
				// The config file is reopened on every read, so an edited password applies at the
				// next login; a missing key gives null.
				return ConfigurationManager.OpenExeConfiguration(typeof(TaskContext).Assembly.Location).AppSettings.Settings["asuserPassword"]?.Value;
			}
		}

		internal static bool DevelopMode
		{
			get
			{
				// True only when one argument is exactly "-dev".
				return Environment.GetCommandLineArgs().Contains("-dev");
			}
		}

		private static NLog.Logger log = LogManager.GetCurrentClassLogger();
	}

	public class TaskExec
	{
		public void Run()
		{
			log.Info("开始执行档案同步。");
			TaskContext ctx = null;
			// These stay 0 when there are no tasks, so the log then shows the range 0--0.
			long dMinId = 0L;
			long dMaxId = 0L;
			try
			{
				ctx = TaskContext.Init();
				log.Info("档案协同任务开始:取出全部就绪任务");
				IEnumerable<peldavik.U8.GC.ArchivesEntity.GCTask> tasks = peldavik.U8.GC.ArchivesEntity.TaskData.GetTask(peldavik.U8.GC.ArchivesEntity.TaskStatus.TNew);
				if (tasks != null && tasks.Count<peldavik.U8.GC.ArchivesEntity.GCTask>() > 0)
				{
					dMinId = tasks.Min((peldavik.U8.GC.ArchivesEntity.GCTask task) => task.autoId);
					dMaxId = tasks.Max((peldavik.U8.GC.ArchivesEntity.GCTask task) => task.autoId);
				}
				log.Info(string.Format("待协同档案任务数：{0} ({1}--{2})", tasks.Count<peldavik.U8.GC.ArchivesEntity.GCTask>(), dMinId, dMaxId));
				int succNum = 0;
				foreach (peldavik.U8.GC.ArchivesEntity.GCTask task in tasks)
				{
					// A context whose COM login was cleared, as Reset does, is replaced by a
					// freshly initialised one before the next task.
					if (ctx.VBLogin == null)
					{
						ctx = TaskContext.Init();
					}
					// Counts only tasks whose execution returned true.
					succNum += (AutoTransTask.Execute(task, ctx) ? 1 : 0);
				}
				log.Info(string.Format("协同档案任务完成数：{0}", succNum));
			}
			catch (Exception ex)
			{
				log.Error(string.Format("自动协同档案因异常中止：{0}", ex));
			}
			finally
			{
				// Init may have returned null, so the final reset is skipped then.
				if (ctx != null)
				{
					ctx.Reset();
				}
			}
		}

		private static NLog.Logger log = LogManager.GetCurrentClassLogger();
	}
}
