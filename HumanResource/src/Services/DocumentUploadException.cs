/*
 * Exception carrying only a message; AddAsync rethrows it as EmployeeDocumentException.
 */
namespace HumanResource.Services;
public sealed class DocumentUploadException:Exception
{
 public DocumentUploadException(string message):base(message)
 {
 }
}
