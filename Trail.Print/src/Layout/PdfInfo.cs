namespace Trail.Print.Layout;

/// <summary>What the document says about itself.</summary>
public sealed record PdfInfo(string Title, string Author, DateTime Created, PageFrame? Frame = null);
