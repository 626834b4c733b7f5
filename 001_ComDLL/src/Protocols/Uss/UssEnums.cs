using System;
using ComDLL.Connection;
using log4net;

namespace ComDLL.Protocols.Uss
{
    /// <summary>
    /// High bits of the USS address byte. The low five bits carry the slave address, so an address
    /// and these flags are combined with OR.
    /// </summary>
    [Flags]
    public enum UssAddressFlags : byte
    {
        None = 0x00, /** No special telegram function. */
        Broadcast = 0x20, /** 001x xxxx; Broadcast if not further specified: see MirrorTelegram!!!*/
        Mirror = 0x40, /** 010x xxxx only valid during Broadcast */
        Special = 0x80 /** 1xxx xxxx; Mirror and Broadcast if not further specified: see MirrorTelegram! */
    }

    /// <summary>
    /// Task IDs placed in the PKW field of a request. The gaps at 4 and 5 are not defined here.
    /// </summary>
    public enum UssTaskId : byte
    {
        NoTask = 0x00, // No task specified in PKW field.

        RequestPwe = 0x01, // Request PWE (single value). Task value is always 0 regardless of the PWE-based calculation, i.e. PWE1 -> TaskID = 0, PWE2 -> TaskID = 1, ...
        ChangePweWord = 0x02, // Change PWE (single value) of the type WORD
        ChangePweDword = 0x03, // Change PWE (single value) of the type DWORD

        RequestPweArray = 0x06, // Request PWE (single array element). Task value is always 0 regardless of the PWE-based calculation, i.e. PWE1 -> TaskID = 0, PWE2 -> TaskID = 1, ...
        ChangePweArrayWord = 0x07, // Change PWE (single array element) of the type WORD
        ChangePweArrayDword = 0x08, /* Change PWE (single array element) of the type DWORD */

        RequestArrayLength = 0x09 /* Request current length of the array. */
    }

    /// <summary>
    /// Reply IDs from the slave. The WORD and DWORD variants tell how wide the returned PWE is.
    /// </summary>
    public enum UssReplyId : byte
    {
        NoReply = 0x00, // No reply specified in PKW field
        TransferPweWord = 0x01, // Transfer PWE (single value) of the type WORD
        TransferPweDword = 0x02, // Transfer PWE (single value) of the type DWORD
        TransferPweArrayWord = 0x04, // Transfer PWE (single array element)of the type WORD
        TransferPweArrayDword = 0x05, // Transfer PWE (single array element)of the type DWORD
        TransferArrayLength = 0x06, /* Transfer array length. */
        /// <summary>
        /// The PWE then carries an error number in place of a value.
        /// </summary>
        TaskExecutionFailed = 0x07, // Task can not be executed (with standard error numbers).
        ChangeNotAllowed = 0x08 /* Change not possible due to remote control. */
    }
}
