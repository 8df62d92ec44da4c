namespace Best.Printing;

/// <summary>The kind of document that is printed.</summary>
public enum PrintDocumentKind
{
    /// <summary>A proposal.</summary>
    Proposal,
    /// <summary>A tax invoice.</summary>
    Invoice,
    /// <summary>A receipt.</summary>
    Receipt,
    /// <summary>A test page.</summary>
    TestPage,
    /// <summary>A sale's bill.</summary>
    SaleBill,
    /// <summary>A printer's alignment page.</summary>
    AlignmentPage
}
