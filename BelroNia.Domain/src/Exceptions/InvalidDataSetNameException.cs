/*
 * Internal exception thrown by the DataSet constructor when a name fails its length check.
 */
using System;

namespace BelroNia.Domain.Exceptions
{
    internal class InvalidDataSetNameException : Exception
    {
        public InvalidDataSetNameException(string message) : base(message)
        {
        }
    }
}
