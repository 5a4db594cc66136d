/*
 * Holds metadata about a report source (label and type lists, names, line count) and defines an
 * application exception that keeps its message in a public field.
 */
using System;
using System.Collections;



public class jsonReportSource
{
    public ArrayList attributeLabels;
    public ArrayList attributeTypes;
    public string fileName;
    public string modelName;
    public string targetSource;
    public string sourceType;
    public int totalLines;

    /// <summary>
    /// Only the line count is set here, to zero; the lists and strings stay null until callers
    /// assign them.
    /// </summary>
    public jsonReportSource()
    {
        totalLines = 0;
    }
}

public class abcException : System.ApplicationException
{

	public string message;
	public static string version() { return "0.1"; }

    public abcException() { }
    /// <summary>
    /// The message field is set only by these two constructors; the parameterless and serialization
    /// constructors leave it null.
    /// </summary>
    public abcException(string m) : base(m) { message = m; }
    public abcException(string m, Exception inner) : base(m, inner) {  message = m; }
    protected abcException(System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) { }}
