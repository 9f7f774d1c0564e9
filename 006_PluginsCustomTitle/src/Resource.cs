using System;

namespace Plugins.CustomTitle;

/// <summary>Texts that ship with the plug-in.</summary>
internal static class Resource
{
    /// <summary>The rules file written when there is none: comment lines only, saying what a rule holds.</summary>
    public static readonly string DefaultRules = string.Join(Environment.NewLine,
        "// Rules for finding documents in window titles: one rule a line, its fields separated by tabs.",
        "// Lines that start with // are skipped.",
        "// Field 1: the name of the process.",
        "// Field 2: a regular expression on the window title; its first group that is not empty names the document group.",
        "// Field 5 (optional): a regular expression on the window title; its first group that is not empty names the document.",
        "// Field 7 (optional): the replacement that turns the match of field 5 into the document name.",
        "// Field 8 (optional): the replacement that turns the match of field 2 into the document group.",
        "// Fields 3, 4 and 6 are not read.",
        "");
}
