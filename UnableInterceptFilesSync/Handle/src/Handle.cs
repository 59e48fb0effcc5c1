/*
 * Shows a modal dialog listing files that could not be overwritten, with handle counts from the
 * service where available, and returns the user's choice. The handle query runs once, while the
 * form is constructed. ShowHandle disposes the form after ShowDialog returns. OK comes from Retry
 * or Enter, and Cancel comes from Cancel or Esc.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using peldavik.U8.IntelInstall.Patchsync.Common;

namespace peldavik.U8.SmartClient.Handle
{
    /// <summary>
    /// 补丁文件被占用、无法覆盖时的重试对话框：列出文件及U8SmartClient服务查到的各文件句柄数，“重试”返回OK
    /// </summary>
    public class Handle : Form
    {
        /// <summary>
        /// Wraps a raw native window handle as an IWin32Window so that ShowDialog can use it as the
        /// dialog's owner.
        /// </summary>
        private class OwnerWindow : IWin32Window
        {
            private IntPtr handle;
            public OwnerWindow(IntPtr h) { handle = h; }
            public IntPtr Handle { get { return handle; } }
        }

        private Handle(string strFailedFiles)
        {
            // Empty segments are dropped, so "a|b||" yields two files. The service receives the
            // original string, not this array.
            string[] files = strFailedFiles.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            string[] counts = new string[0];
            string result, strError;
            if (ServiceCallSrv.GetFilesHandle(strFailedFiles, out result, out strError))
                counts = result.Substring(1).Trim().Split('|');//返回“0”后接按文件顺序以|分隔的句柄数

            Text = "peldavik U8";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(560, 260);

            Label lblInfo = new Label();
            lblInfo.Text = "以下文件正被其他程序使用，无法覆盖。请关闭使用这些文件的程序后点“重试”，点“取消”不再复制这些文件。";
            lblInfo.SetBounds(12, 9, 536, 36);

            ListBox lstFiles = new ListBox();
            lstFiles.SetBounds(12, 48, 536, 160);
            lstFiles.HorizontalScrollbar = true;
            for (int i = 0; i < files.Length; i++)
            {
                // This check handles a count list shorter than the file list. A blank count also
                // falls back to showing the plain path.
                if (i < counts.Length && counts[i].Trim().Length > 0)
                    lstFiles.Items.Add(string.Format("{0}（句柄数：{1}）", files[i], counts[i].Trim()));
                else
                    lstFiles.Items.Add(files[i]);
            }

            Button btnRetry = new Button();
            btnRetry.Text = "重试";
            btnRetry.DialogResult = DialogResult.OK;
            btnRetry.SetBounds(380, 220, 80, 28);

            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(468, 220, 80, 28);

            Controls.AddRange(new Control[] { lblInfo, lstFiles, btnRetry, btnCancel });
            // Enter triggers Retry and Esc triggers Cancel.
            AcceptButton = btnRetry;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// 显示被占用的文件，返回OK表示重试
        /// </summary>
        /// <param name="strFailedFiles">以|分隔的文件路径</param>
        /// <param name="owner">父窗口句柄，IntPtr.Zero表示无父窗口</param>
        public static DialogResult ShowHandle(string strFailedFiles, IntPtr owner)
        {
            using (Handle frm = new Handle(strFailedFiles))
            {
                // A zero owner shows the dialog with no explicit owner. Otherwise the handle is
                // wrapped so that native window becomes the parent.
                if (owner == IntPtr.Zero)
                    return frm.ShowDialog();
                return frm.ShowDialog(new OwnerWindow(owner));
            }
        }
    }
}
