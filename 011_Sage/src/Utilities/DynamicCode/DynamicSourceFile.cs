/*
 * Builds a temporary text file that serves as the source document for the debug symbols of
 * dynamically emitted IL. The constructor creates the temp file and registers it as a document
 * with the module's symbol writer. Each WriteLine appends one line and, for executable lines,
 * marks an IL sequence point at that line, so a debugger can step through generated code as text.
 * Every instance goes into a static list so that DeleteAllFiles can dispose them all and remove
 * their files.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.IO;
using System.Diagnostics.SymbolStore;

namespace Sage.Utilities.DynamicCode
{
    public class DynamicSourceFile : IDisposable
    {
        #region Member Variables
        private bool _bIsDisposed = false;
        private ISymbolWriter _oSymbolWriter;
        private ISymbolDocumentWriter _oSymbolDocumentWriter;
        private StreamWriter _oSymbolFile;
        private string _strSymbolPath;
        /// <summary>
        /// Number of the last line written, starting at 1. Sequence points use it so that IL
        /// offsets map to the matching line in the file.
        /// </summary>
        private int _iLine;
        private ModuleBuilder _oModule;

        static List<DynamicSourceFile> _oFilesInUse;
        static object _oSyncRoot = new object();
        #endregion

        #region Constructor
        public DynamicSourceFile(ModuleBuilder moduleBuilder)
        {
            _oModule = moduleBuilder;

            this._strSymbolPath = Path.GetTempFileName();
            this._oSymbolWriter = _oModule.GetSymWriter();
            // The module must have been defined with symbol emission for GetSymWriter to supply a
            // writer.
            this._oSymbolDocumentWriter = _oSymbolWriter.DefineDocument(_strSymbolPath, Guid.Empty, Guid.Empty, Guid.Empty);

            AddToFilesInUse(this);
        }
        #endregion

        #region Properties
        public ModuleBuilder Module
        {
            get { return _oModule; }
        }

        public ISymbolDocumentWriter SymbolDocumentWriter
        {
            get { return this._oSymbolDocumentWriter; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Newlines become spaces, so one call always writes exactly one physical line and _iLine
        /// stays in step with the file. Example: indent 4 and text "ret" write "    ret" as line n
        /// and mark columns 5 to 8.
        /// </summary>
        public void WriteLine(ILGenerator ilGen, bool isExecutable, int iIndent, string format, params object[] args)
        {
            // dispose called somwhere in the meantime, don't try to write stuff
            if (_bIsDisposed) return;

            string strText = string.Format(format, args);
            if (iIndent > 0)
                strText = new string(' ', iIndent) + strText;

            strText = strText.Replace('\n', ' ');
            strText = strText.Replace('\r', ' ');

            // The file is reopened in append mode and closed on every call, so it is not held open
            // between lines.
            this._oSymbolFile = new StreamWriter(this._strSymbolPath, true);
            try
            {
                _iLine++;
                if (isExecutable)
                    ilGen.MarkSequencePoint(this._oSymbolDocumentWriter, _iLine, iIndent + 1, _iLine, strText.Length + 1);

                this._oSymbolFile.WriteLine(strText);
            }
            finally
            {
                this._oSymbolFile.Close();
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only deletes the temp file. The instance stays in the static list until DeleteAllFiles
        /// clears it, and later WriteLine calls do nothing.
        /// </summary>
        public void Dispose()
        {
            // prevent double disposing
            if (_bIsDisposed) return;

            _bIsDisposed = true;
            try
            {
                if (File.Exists(this._strSymbolPath))
                    File.Delete(this._strSymbolPath);
            }
            catch
            {
                //Ignore exceptions of deleting source file
            }
        }

        #endregion

        private static void AddToFilesInUse(DynamicSourceFile file)
        {
            lock (_oSyncRoot)
            {
                if (_oFilesInUse == null)
                    _oFilesInUse = new List<DynamicSourceFile>();
                _oFilesInUse.Add(file);
            }
        }

        /// <summary>
        /// Disposes every registered file under the lock and then empties the list, so each file is
        /// disposed at most once through this path.
        /// </summary>
        public static void DeleteAllFiles()
        {
            lock (_oSyncRoot)
            {
                if (_oFilesInUse == null)
                    return;
                foreach (DynamicSourceFile file in _oFilesInUse)
                    file.Dispose();
                _oFilesInUse.Clear();
            }
        }
    }
}
