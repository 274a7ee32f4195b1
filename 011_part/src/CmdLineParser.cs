using System;
using System.Collections.Generic;

namespace lorvobex
{
    /// <summary>
    /// Reads arguments of the form /s:file, /p:index, /a:true|false and the bare flag /count, which
    /// must match exactly.
    /// </summary>
    class CmdLineParser
    {
        #region Constants

        private const string CMD_ARG_INPUT = "/s:";
        private const string CMD_ARG_PAGE = "/p:";
        private const string CMD_ARG_ANNOTATION = "/a:";
        private const string CMD_ARG_PAGE_COUNT = "/count";

        #endregion

        #region Member fields

        private string m_strInputFile;
        private int m_iPageIndex;
        private bool m_bKeepAnnotations;
        private bool m_bPageCount;

        #endregion

        #region Properties

        public string InputFile { get { return m_strInputFile; } }
        public int PageIndex { get { return m_iPageIndex; } }
        public bool KeepAnnotations { get { return m_bKeepAnnotations; } }
        public bool PageCount { get { return m_bPageCount; } set { m_bPageCount = value; } }

        #endregion

        #region Constructor

        public CmdLineParser()
        {
            m_strInputFile = "";
            // -1 marks an unset page; validation treats it as missing unless /count is given.
            m_iPageIndex = -1;
            m_bKeepAnnotations = true;
            m_bPageCount = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Unrecognised arguments are skipped, and a repeated option keeps its last value. A
        /// non-numeric /p: or a non-boolean /a: throws a FormatException here rather than returning
        /// false.
        /// </summary>
        public bool ParseCmdLine(string[] xstrArguments)
        {
            foreach (string strArgument in xstrArguments)
            {
                if (strArgument.StartsWith(CMD_ARG_INPUT))
                    m_strInputFile = ReadStrParamValue(CMD_ARG_INPUT, strArgument);
                else if (strArgument.StartsWith(CMD_ARG_PAGE))
                    m_iPageIndex = ReadIntParamValue(CMD_ARG_PAGE, strArgument);
                else if (strArgument.StartsWith(CMD_ARG_ANNOTATION))
                    m_bKeepAnnotations = ReadBooleanParamValue(CMD_ARG_ANNOTATION, strArgument);
                else if (strArgument.CompareTo(CMD_ARG_PAGE_COUNT) == 0)
                    PageCount = true;
            }

            return ValidateParams();
        }

        #endregion

        #region Helper Methods
        /// <summary>
        /// Converts the specified comman argument into string representation. 
        /// </summary>
        /// <param name="strArgId">Flag which indicates that which command is going to be evaluated.</param>
        /// <param name="strArgument">String representation of an argument.</param>
        /// <returns>String value of a command argument.</returns>
        private string ReadStrParamValue(string strArgId, string strArgument)
        {
            return strArgument.Remove(0, strArgId.Length);
        }
        /// <summary>
        /// Converts the specified comman argument into integer representation.
        /// </summary>
        /// <param name="strArgId">Flag which indicates that which command is going to be evaluated.</param>
        /// <param name="strArgument">String representation of an argument.</param>
        /// <returns>Integer value of a command argument.</returns>
        private int ReadIntParamValue(string strArgId, string strArgument)
        {
            return Convert.ToInt32(ReadStrParamValue(strArgId, strArgument));
        }
        /// <summary>
        /// Converts the specified comman argument into boolean representation.
        /// </summary>
        /// <param name="strArgId">Flag which indicates that which command is going to be evaluated.</param>
        /// <param name="strArgument">String representation of an argument.</param>
        /// <returns>Boolean value of a command argument.</returns>
        private bool ReadBooleanParamValue(string strArgId, string strArgument)
        {
            return Convert.ToBoolean(ReadStrParamValue(strArgId, strArgument));
        }
        /// <summary>
        /// In count mode, /p: must be absent or -1 and annotations must stay kept, so any other
        /// page or /a:false rejects the command line. Otherwise an input file and a page of 0 or
        /// more are required; an empty /s: leaves no file and fails.
        /// </summary>
        private bool ValidateParams()
        {
            if (PageCount)
            {
                if (m_strInputFile.Length > 0 && m_iPageIndex == -1 && m_bKeepAnnotations == true)
                    return true;
                else
                    return false;
            }

            return (m_strInputFile.Length > 0 && m_iPageIndex > -1);
        }
        #endregion
    }
}
