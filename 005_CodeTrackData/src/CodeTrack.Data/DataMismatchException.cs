/*
 * Exception raised when a data file cannot be read by this code.
 */
using System;

namespace CodeTrack.Data {
    public class DataMismatchException : Exception {
        public DataMismatchException(string message)
            : base(message) {
        }

        public override string ToString() {
            return Message;
        }
    }
}
