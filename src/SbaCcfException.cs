using System;

namespace Intel.SBA.SbaCcf
{
    /// <summary>
    /// SBA specific exceptions and errors
    /// may be other and more appropriate than Exception.
    /// requires ID as xx-nn where
    ///  xx : module ID : default =  -- : must start with non numeric else rest ignore
    ///  nn : error ID : default = 1
    /// </summary>
    public class SbaCcfException : Exception
    {
        /// <summary>
        /// Holds the error kind, the free text message and an optional numeric detail id, which
        /// defaults to 0.
        /// </summary>
        public SbaCcfError _error;
        public string _details;
        public int _detailsID;

        /// <summary>
        /// The base Exception message is not set, so Message holds only the default text; the
        /// details sit in _details.
        /// </summary>
        public SbaCcfException(string msg) 
        {
            _error = SbaCcfError.ERR_GENERAL;
            _details = msg;
            _detailsID = 0;
        }
        
        public SbaCcfException(SbaCcfError err, int errID, string msg) 
        {
            _error = err;
            _details = msg;
            _detailsID = errID;
        }

        public SbaCcfException(SbaCcfError err, string msg)
        {
            _error = err;
            _details = msg;
            _detailsID = 0;
        }

        /// <summary>
        /// These helpers always throw, but the compiler cannot tell, so callers still need code
        /// after the call.
        /// </summary>
        public static void Throw(string msg)
        {
            throw new SbaCcfException(msg);
        }

        public static void Throw(SbaCcfError err, string msg)
        {
            throw new SbaCcfException(err, msg);
        }

        public static void Throw(SbaCcfError err, int detailsID, string msg)
        {
            throw new SbaCcfException(err, detailsID, msg);
        }

        public void Verbose(out string errMsg, out string details)
        {
            errMsg = String.Format("SbaCcf Error: {0}", ErrMsg(_error));
            details = _details;
        }

        public string ErrMsg(SbaCcfError err)
        {
            return err.ToString();
        }
    }
}
