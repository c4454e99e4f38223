// Stand-in for the common front-end library: the error object (class and code of a failure) and
// the two error enums. Several spellings that callers use are aliases of one value.
using System;

namespace GT
{
    public delegate void VoidCallback();

    public enum MANAGED_ERROR_CLASS
    {
        MANAGED_ERR_CLASS_CLIENT = 1,
        MANAGED_ERR_CLASS_SERVER,
        MANAGED_ERR_CLASS_FILE_IO,
        MANAGED_ERR_CLASS_FRAMEWORK_ERROR,
        MANAGED_ERR_CLASS_METHOD_DELEGATION,
        MANAGED_ERR_CLASS_UI,
        MANAGED_ERROR_CLASS_PLAYBACK,
        FRAME_ANALYZER,
        APP_PARAMETER_ERROR,
        BAD_ARGUMENTS,
        CLASS_WIRING,
        CODE_ERROR,
        ERROR_AUTOMATION,
        ERROR_WORKINGVIEW,
        ERRTYPE_SANITY_CHECK,
        FRAMEDB_LIAISON_TYPE_EXCEPTIONS,
        Internal,
        LOGIC,
        MANAGER,
        SYSTEM,
        TEST_ERROR,
        WIDGET_UI_MANAGER,
        FRAMEALYZER = FRAME_ANALYZER,
        MEC_INTERNAL = Internal,
        UiError = MANAGED_ERR_CLASS_UI,
    }

    public enum MANAGED_RETURN
    {
        MANAGED_RET_FAIL = 1,
        MANAGED_RET_API_NOT_SUPPORTED,
        MANAGED_RET_ERR_BAD_FILE_FORMAT,
        MANAGED_RET_ERR_CONNECT_FAIL,
        MANAGED_RET_ERR_D3D10_DATA_LOAD_FAILURE,
        MANAGED_RET_ERR_D3D10_FEATURE_LEVEL_NOT_SUPPORTED,
        MANAGED_RET_ERR_DX10_11_INSTRUMENTED_B_ON_DX12,
        MANAGED_RET_ERR_EMPTY_FILE,
        MANAGED_RET_ERR_FILE_NOT_FOUND,
        MANAGED_RET_ERR_FILE_READ,
        MANAGED_RET_ERR_INVALID_FILE,
        MANAGED_RET_ERR_NO_LOADABLE_FILES,
        MANAGED_RET_ERR_OPEN_FAILURE,
        MANAGED_RET_ERR_PATH_NOT_FOUND,
        MANAGED_RET_ERR_SERVER_CLOSED,
        MANAGED_RET_ERR_SERVER_COMMAND_FAILED,
        MANAGED_RET_ERR_SERVER_DEVICE_ERROR,
        MANAGED_RET_ERR_TCP_BAD_SOCKET,
        MANAGED_RET_ERR_TCP_TIMEOUT,
        MANAGED_RET_ERR_UNSUPPORTED_FILE_VERSION,
        MANAGED_RET_ERR_USER_BUG,
        MANAGED_RET_ERR_VERSION_INCOMPATIBLE,
        MANAGED_RET_ERR_VERSION_MISMATCH,
        // The automation interface treats codes 46 and 47 as "GPU not supported".
        MANAGED_RET_NON_WARNING_SYSTEM = 45,
        MANAGED_RET_WARN_UNSUPPORTED_DEVICE = 46,
        MANAGED_RET_ERR_UNSUPPORTED_DEVICE = 47,
        BAD_QUERY = 100,
        FAIL_CONSTRAINT,
        FAIL_NOEFFECT,
        FailedCheck,
        FATAL,
        FRAMEWORK,
        INTERNALERROR,
        INVALID_PARAMETER,
        INVALID_LIAISON_OPERATION,
        InvalidOperation,
        LIST_TOO_BIG,
        MANAGED_RETURN_BAD_OBJECT,
        MR_UNEXPECTED,
        NOT_FOUND,
        RETURN_INVALIDATE,
        ROOT,
        TEST_ERROR_TEXTURE,
        Thrown,
        FAILURE = MANAGED_RET_FAIL,
        INVALID_ARGUMENT = INVALID_PARAMETER,
        INVALID_ARGUMENTS = INVALID_PARAMETER,
        RETURN_NOT_FOUND = NOT_FOUND,
    }

    public class ManagedException : Exception
    {
        private readonly MANAGED_ERROR_CLASS m_class;
        private readonly MANAGED_RETURN m_code;
        private readonly string m_extra;

        public ManagedException()
            : this(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_CLIENT, MANAGED_RETURN.MANAGED_RET_FAIL, "Unknown error.")
        {
        }

        public ManagedException(MANAGED_ERROR_CLASS errClass, MANAGED_RETURN code, string msg)
            : this(errClass, code, msg, null)
        {
        }

        public ManagedException(MANAGED_ERROR_CLASS errClass, MANAGED_RETURN code, string msg, string extraParam)
            : base(msg)
        {
            m_class = errClass;
            m_code = code;
            m_extra = extraParam;
        }

        // Wraps any exception; a ManagedException keeps its class, code and extra parameter.
        public ManagedException(Exception ex)
            : base(ex.Message, ex is ManagedException ? ex.InnerException : ex)
        {
            ManagedException m = ex as ManagedException;
            if (m != null)
            {
                m_class = m.m_class;
                m_code = m.m_code;
                m_extra = m.m_extra;
            }
            else
            {
                m_class = MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_CLIENT;
                m_code = MANAGED_RETURN.MANAGED_RET_FAIL;
                m_extra = ex.GetType().FullName;
            }
        }

        public MANAGED_ERROR_CLASS GetErrClassType()
        {
            return m_class;
        }

        public MANAGED_RETURN GetErrCodeType()
        {
            return m_code;
        }

        public int GetErrCode()
        {
            return (int)m_code;
        }

        public string GetMsg()
        {
            return Message;
        }

        public string GetExtraParam()
        {
            return m_extra;
        }

        // The earlier error this one wraps, if that was a ManagedException.
        public ManagedException GetPrevEx()
        {
            return InnerException as ManagedException;
        }
    }
}
