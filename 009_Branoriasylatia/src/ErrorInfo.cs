/*
 * Collects error records in one shared list and turns them into display strings. A single
 * ErrorInfo is created by the static field and reached through GetInstance, because the
 * constructor is private. AddError appends records, ErrorOccurred reports whether any exist, and
 * GetErrorMessages formats them in insertion order.
 */
using System;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    public class ErrorMessage
    {
        public ErrorType ErrorType; // エラー種別
        public string Message; // エラーメッセージ
        public string FileName; // ソースファイル名
        public int LineNum; // ソースファイルの行番号
    }

    public class ErrorInfo
    {
        /// <summary>
        /// Created with the class, so every GetInstance call returns this same object and its one
        /// list.
        /// </summary>
        private static ErrorInfo _instance = new ErrorInfo();

        private ErrorInfo()
        {
            ErrorMessages = new List<ErrorMessage>();
        }

        public static ErrorInfo GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// The getter returns the live list, so additions or removals made by callers are seen by
        /// every user of the singleton.
        /// </summary>
        public List<ErrorMessage> ErrorMessages { get; private set; }

        /// <summary>
        /// エラー追加
        /// </summary>
        /// <param name="message"></param>
        /// <param name="fileName"></param>
        /// <param name="lineNum"></param>
        public void AddError(ErrorType errorType, string message, string fileName, int lineNum)
        {
            var errorMessage = new ErrorMessage();
            errorMessage.ErrorType = errorType;
            errorMessage.Message = message;
            errorMessage.FileName = fileName;
            errorMessage.LineNum = lineNum;

            ErrorMessages.Add(errorMessage);
        }

        /// <summary>
        /// エラーの有無
        /// </summary>
        /// <returns></returns>
        public bool ErrorOccurred()
        {
            // Returns true once at least one error has been added. Nothing in this class removes
            // entries.
            return ErrorMessages.Count == 0 ? false : true;
        }

        public List<String> GetErrorMessages()
        {
            List<String> messages = new List<String>();
            foreach (ErrorMessage msg in ErrorMessages)
            {
                messages.Add(String.Format("[E{0:D4}] {1} in {2} line {3}", (int)msg.ErrorType, msg.Message, msg.FileName, msg.LineNum));
            }
            return messages;
        }
    }
}
