// The framework helpers that R_AzureStorageClass uses: error collection (R_Exception) and logging
// (R_LoggerBase), with only the members that it calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace R_Common
{
    /// <summary>
    /// Collects errors as code and text pairs, so that a method can gather every validation
    /// error first and throw them together.
    /// </summary>
    public class R_Exception : Exception
    {
        private readonly List<(string Code, string Text)> _oErrors = new List<(string Code, string Text)>();

        public void Add(string pcCode, string pcText)
        {
            _oErrors.Add((pcCode, pcText));
        }

        /// <summary>
        /// An R_Exception's own errors are taken over one by one, so their codes survive.
        /// </summary>
        public void Add(Exception poException)
        {
            if (poException is R_Exception loException)
                _oErrors.AddRange(loException._oErrors);
            else
                Add(poException.GetType().Name, poException.Message);
        }

        public bool Haserror => _oErrors.Count > 0;

        public void ThrowExceptionIfErrors()
        {
            if (Haserror)
                throw this;
        }

        public override string Message =>
            string.Join(Environment.NewLine, _oErrors.Select(loError => loError.Code + " " + loError.Text));
    }

    /// <summary>
    /// Writes each line through System.Diagnostics.Trace with its level and the type's name.
    /// </summary>
    public class R_LoggerBase
    {
        private readonly string _cTypeName;

        public R_LoggerBase(Type poType)
        {
            _cTypeName = poType.Name;
        }

        public void Debug(string pcMessage) => _Write("DEBUG", pcMessage);

        public void Info(string pcMessage) => _Write("INFO", pcMessage);

        public void Error(R_Exception poException) => _Write("ERROR", poException.Message);

        private void _Write(string pcLevel, string pcMessage)
        {
            Trace.WriteLine(pcLevel + " " + _cTypeName + ": " + pcMessage);
        }
    }
}
