/*
 * Forwards log text to any handlers subscribed to the static NewMessageReceived event, and does
 * nothing when there are none. A plain message is sent as both header and body. An exception is
 * flattened into one string holding the header and every message down its inner-exception chain.
 */
using System;

namespace Device
{
   public static class MessageLogger
   {
      public delegate void NewMessageReceivedDelegate(string newMessageHeader, string newMessageText);

      public static event NewMessageReceivedDelegate NewMessageReceived;

      public static void AddMessage(string message)
      {
         if (NewMessageReceived != null)
         {
            NewMessageReceived(message, message);
         }
      }

      public static void AddException(string header, Exception e)
      {
         if (NewMessageReceived != null)
         {
            string exceptionText = "";

            if (!string.IsNullOrEmpty(header))
            {
               exceptionText += header + Environment.NewLine;
            }

            if (e != null)
            {
               exceptionText += e.Message + Environment.NewLine;

               // Report inner exceptions, if there are any
               Exception innerException = e.InnerException;
               while (innerException != null)
               {
                  exceptionText += innerException.Message + Environment.NewLine;

                  innerException = innerException.InnerException;
               }
            }

            // Trim drops the newline left after the last message. When the header is not empty,
            // handlers receive it twice: once as the header argument and once as the first line of
            // the text.
            NewMessageReceived(header, exceptionText.Trim());
         }
      }
   }
}
