/*
 * Writes log lines to the console, to a text file opened for appending, or to both, as chosen by
 * two properties. Setting OutputToFile to true opens LogFilename, so the name must be set first;
 * setting it to false closes the file. Line and LineToFile write to the file only while it is
 * open.
 */
using System;
using System.IO;

namespace ConsolelogSpace
{
    public class Consolelog
    {
        bool _bOutputToConsole ;
        bool _bOutputToFile ;
        string _LogFilename;
        bool bLogfileIsOpen;
        TextWriter LogStream;

        public bool OutputToConsole
        {
            get { return this._bOutputToConsole; }
            set { this._bOutputToConsole = value; }
        }

        public bool OutputToFile
        {
            get { return this._bOutputToFile; }
            set { 
                this._bOutputToFile = value;
                // A file is opened only when none is open, so setting true twice keeps one writer;
                // a new LogFilename takes effect only at the next open.
                if(_bOutputToFile)
                {
                    if(!bLogfileIsOpen)
                    {
                        LogStream = new StreamWriter(_LogFilename, true);
                        bLogfileIsOpen = true;
                    }
                }
                else
                {
                    if(bLogfileIsOpen)
                    {
                        LogStream.Close();
                        bLogfileIsOpen = false;
                    }
                }
                bLogfileIsOpen = _bOutputToFile;
            }
        }

        public string LogFilename
        {
           get { return this._LogFilename; }
           set { this._LogFilename = value; }
        }

        public Consolelog()
        {
            _bOutputToConsole=true;
            _bOutputToFile = false;
        }

        /// <summary>
        /// Output string to both console and file if selected.
        /// </summary>
        /// <param name="s">String to output.</param>
        public void Line(string s)
        {
            if (_bOutputToConsole)
            {
                Console.WriteLine(s);
            }
            if(bLogfileIsOpen)
            {
                // Flushed after every line, so each entry reaches the file at once rather than
                // only when the writer is closed.
                LogStream.Write(s+Environment.NewLine);
                LogStream.Flush();
            }
        }

        /// <summary>
        /// Output string only to file.
        /// </summary>
        /// <param name="s">String to output in file.</param>
        public void LineToFile(string s)
        {
            if (bLogfileIsOpen)
            {
                LogStream.Write(s + Environment.NewLine);
                LogStream.Flush();
            }            
        }
    }
}
