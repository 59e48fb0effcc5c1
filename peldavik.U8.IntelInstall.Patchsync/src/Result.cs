/*
 * A plain holder pairing a success flag with an error message; neither property checks its value.
 */
namespace peldavik.U8.IntelInstall.Patchsync
{
    class Result
    {
        private bool _isSuccess;
        public bool IsSuccess
        {
            get { return _isSuccess; }
            set { _isSuccess = value; }
        }
        private string _errMsg;
        public string ErrMsg
        {
            get { return _errMsg; }
            set { _errMsg = value; }
        }
    }

}
