/*
 * The notes kept by MainWindow in Documents/Neurix/notes.json: unsorted notes, categories with
 * their own notes and text, and the display settings.
 */
using System;
using System.Collections.Generic;

namespace Obsidian.Models
{
    public class Storage
    {
        public List<Category> Categories { get; set; } = new List<Category>();
        public List<Note> Unsorted { get; set; } = new List<Note>();
        /// <summary>
        /// Null until a theme is chosen; readers take it as "Dark".
        /// </summary>
        public string? Theme { get; set; }
        public bool ShowCreationDate { get; set; }
    }

    public class Category
    {
        public string Title { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public bool IsExpanded { get; set; }
        public List<Note> Notes { get; set; } = new List<Note>();
        /// <summary>
        /// The category's own text, shown above its notes.
        /// </summary>
        public string Note { get; set; } = "";
    }

    public class Note
    {
        public string Title { get; set; } = "";
        public string Content { get; set; } = "";
        public DateTime CreatedAt { get; set; }
    }
}
