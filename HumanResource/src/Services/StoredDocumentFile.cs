/*
 * Describes a saved upload; AddAsync copies these values onto the record.
 */
namespace HumanResource.Services;
public sealed record StoredDocumentFile(string StoredFileName,string DisplayFileName,string ContentType,long Size);
