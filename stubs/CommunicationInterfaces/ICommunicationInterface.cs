// Replacement for the maker's CommunicationInterfaces library (not available here): the link
// contract that ZensaLix calls, written from its call sites.
using System.Collections.Generic;

namespace CommunicationInterfaces
{
    /// <summary>
    /// One open link to a reader (TCP, serial line or USB serial line).
    /// </summary>
    public interface ICommunicationInterface
    {
        /// <summary>Writes the text as it is.</summary>
        void send(string data);

        /// <summary>Returns the next line without its terminator; TimeoutException when none comes in time.</summary>
        string read();

        /// <summary>Sets the line terminator used by read().</summary>
        void setnewline(string newline);

        /// <summary>Sends the command with its CRC and a CR.</summary>
        void sendRequest(string command);

        /// <summary>Returns the lines of the next reply frame, their CRCs checked and removed.</summary>
        Answer readAnswer();

        /// <summary>Closes the link; later calls throw ObjectDisposedException.</summary>
        void CloseConnection();

        /// <summary>Sets the line speed of an open serial link.</summary>
        void setBaudRate(int baudRate);
    }

    /// <summary>
    /// The lines of one reply frame.
    /// </summary>
    public class Answer
    {
        public List<string> answerstrings = new List<string>();
    }
}
