/*
 * Describes a dataset with a name, a folder path, run status and success and failure counts, and
 * checks the name only when built through the two-argument constructor.
 */
using BelroNia.Domain.Exceptions;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BelroNia.Domain.Entities
{
    public class DataSet
    {
        /// <summary>
        /// The parameterless constructor skips the name check, so objects built this way can hold
        /// any name, including null.
        /// </summary>
        public DataSet( ) { }
        public DataSet(string name, string folderPath)
        {
            // A null, empty or all-whitespace name, or one of 51 or more characters, throws before
            // any property is set; folderPath is not checked, so null passes.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 50)
            {
                throw new InvalidDataSetNameException("Dataset name must be between 1 and 50 characters.");
            }
            Name = name;
            FolderPath = folderPath;

        }
        public Guid Id { get; set; }
        public string FolderPath { get; set; }
        /// <summary>
        /// Stored as Unicode text of at most 50 characters, matching the constructor's limit.
        /// </summary>
        [Column(TypeName = "nvarchar(50)")]
        public string Name { get; set; }
        public bool Active { get; set; }
        public int Count { get; set; }
        public DateTime? LastRun { get; set; }
        public int? Status { get; set; }
        public string? ErrorMessage { get; set; }
        public bool? NewParameter { get; set; }

        public int Success { get; set; } 
        public int? Failed { get; set; }
    }
}
