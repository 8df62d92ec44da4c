/*
 * Manages an employee's document records, opening a fresh database context from the factory on
 * every call. AddAsync validates the input and checks that the employee exists. It then saves any
 * attached file through the store and, inside one transaction, inserts the record and supersedes
 * older current records of a single-valued type. If a database step fails, the saved file is
 * deleted. UpdateDetailsAsync edits only the number, dates and remarks of a record that is not
 * superseded. ListAsync and ExpiringAsync read without tracking, with expiry measured against the
 * clock's local date.
 */
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;
namespace HumanResource.Services;
public class EmployeeDocumentService
{
 private readonly IDbContextFactory<HumanResourceDbContext> factory;
 private readonly EmployeeDocumentStore store;
 private readonly System.TimeProvider clock;
 public EmployeeDocumentService(IDbContextFactory<HumanResourceDbContext> factory, EmployeeDocumentStore store,System.TimeProvider? time=null)
 {
  this.factory=factory;
  this.store=store;
  // Falls back to the system clock when none is supplied; every timestamp and the expiry window
  // read this one clock.
  this.clock=time??System.TimeProvider.System;
 }
 private System.DateTime Now=>clock.GetUtcNow().UtcDateTime;
 /// <summary>
 /// The local calendar date, not UTC, is compared with the date-only ValidUntil values in
 /// ExpiringAsync.
 /// </summary>
 private System.DateTime Today=>clock.GetLocalNow().Date;
 public async Task<EmployeeDocument> AddAsync(int employeeId,NewEmployeeDocument request,string? userName=null,CancellationToken cancellationToken=default)
 {
  // Whitespace-only input becomes null, so empty strings are never stored and the 300-character
  // limit applies to trimmed text.
  string? number=string.IsNullOrWhiteSpace(request.Number)?null:request.Number.Trim();
  string? remarks=string.IsNullOrWhiteSpace(request.Remarks)?null:request.Remarks.Trim();
  bool hasFile=request.File is not null;
  // All rule failures are collected and joined into one message instead of stopping at the first.
  List<string> problems=DocumentRules.Problems(request.Type,number,request.IssueDate,request.ValidUntil,hasFile);
  if(remarks is not null&&remarks.Length>300)
   problems.Add("The remarks can be at most 300 characters.");
  if(problems.Count>0)
   throw new EmployeeDocumentException(string.Join(" ",problems));
  await using HumanResourceDbContext context=await factory.CreateDbContextAsync(cancellationToken);
  // Checked before any file is written, so an unknown employee leaves nothing in the store.
  if(!await context.Employees.AnyAsync(e=>e.Id==employeeId,cancellationToken))
   throw new EmployeeDocumentException("The employee does not exist.");
  StoredDocumentFile? stored=null;
  if(request.File is not null)
  {
   try
   {
    // A missing file name is passed as empty, and MustBeImage tells the store whether only images
    // are accepted for this type.
    stored=await store.SaveAsync(employeeId,request.File,request.FileName??string.Empty,EmployeeDocumentTypes.MustBeImage(request.Type),cancellationToken);
   }
   catch(DocumentUploadException exception)
   {
    throw new EmployeeDocumentException(exception.Message);
   }
  }
  try
  {
   await using var transaction=await context.Database.BeginTransactionAsync(cancellationToken);
   System.DateTime now=Now;
   EmployeeDocument document=new()
   {
    EmployeeId=employeeId,
    DocumentType=request.Type,
    DocumentNumber=number,
    IssueDate=request.IssueDate?.Date,
    ValidUntil=request.ValidUntil?.Date,
    Remarks=remarks,
    StoredFileName=stored?.StoredFileName,
    FileName=stored?.DisplayFileName,
    ContentType=stored?.ContentType,
    FileSize=stored?.Size??0,
    CreatedUtc=now,
    CreatedBy=userName,
   };
   context.EmployeeDocuments.Add(document);
   // This first save assigns document.Id, which the query below needs for excluding the new record
   // and marking which document superseded the older ones.
   await context.SaveChangesAsync(cancellationToken);
   if(EmployeeDocumentTypes.IsSingleValued(request.Type))
   {
    // For example, if current records 4 and 7 share the new record's type and the new record gets
    // Id 9, both are marked superseded by 9.
    List<EmployeeDocument> older=await context.EmployeeDocuments.Where(d=>
     d.EmployeeId==employeeId&&d.DocumentType==request.Type&&!d.IsSuperseded&&d.Id!=document.Id).ToListAsync(cancellationToken);
    foreach(EmployeeDocument previous in older)
    {
     previous.IsSuperseded=true;
     previous.SupersededUtc=now;
     previous.SupersededByDocumentId=document.Id;
     previous.UpdatedUtc=now;
     previous.UpdatedBy=userName;
    }
    await context.SaveChangesAsync(cancellationToken);
   }
   // Leaving without a commit lets disposal roll back both saves together.
   await transaction.CommitAsync(cancellationToken);
   return document;
  }
  catch
  {
   // Any failure, including cancellation, removes the file that was just stored, and the original
   // exception is then rethrown.
   if(stored is not null)
    store.Delete(stored.StoredFileName);
   throw;
  }
 }
 public async Task<EmployeeDocument> UpdateDetailsAsync(int documentId,string? number,System.DateTime? issueDate,System.DateTime? validUntil,string? remarks,string? userName=null,CancellationToken cancellationToken=default)
 {
  await using HumanResourceDbContext context=await factory.CreateDbContextAsync(cancellationToken);
  EmployeeDocument document=await context.EmployeeDocuments.FirstOrDefaultAsync(d=>d.Id==documentId,cancellationToken)
   ??throw new EmployeeDocumentException("The document does not exist.");
  if(document.IsSuperseded)
   throw new EmployeeDocumentException("This document has been replaced by a newer one and is kept as history - it cannot be changed.");
  number=string.IsNullOrWhiteSpace(number)?null:number.Trim();
  remarks=string.IsNullOrWhiteSpace(remarks)?null:remarks.Trim();
  // HasFile comes from the stored record, because this method cannot change the file.
  List<string> problems=DocumentRules.Problems(document.DocumentType,number,issueDate,validUntil,document.HasFile);
  if(remarks is not null&&remarks.Length>300)
   problems.Add("The remarks can be at most 300 characters.");
  if(problems.Count>0)
   throw new EmployeeDocumentException(string.Join(" ",problems));
  document.DocumentNumber=number;
  document.IssueDate=issueDate?.Date;
  document.ValidUntil=validUntil?.Date;
  document.Remarks=remarks;
  document.UpdatedUtc=Now;
  document.UpdatedBy=userName;
  await context.SaveChangesAsync(cancellationToken);
  return document;
 }
 public async Task<List<EmployeeDocument>> ListAsync(int employeeId,CancellationToken cancellationToken=default)
 {
  await using HumanResourceDbContext context=await factory.CreateDbContextAsync(cancellationToken);
  List<EmployeeDocument> documents=await context.EmployeeDocuments.AsNoTracking().Where(d=>d.EmployeeId==employeeId).ToListAsync(cancellationToken);
  // Sorted in memory: current records first (false before true), then by type, newest first, with
  // Id settling equal CreatedUtc values.
  return documents.OrderBy(d=>d.IsSuperseded).ThenBy(d=>d.DocumentType).ThenByDescending(d=>d.CreatedUtc).ThenByDescending(d=>d.Id).ToList();
 }
 public async Task<List<ExpiringDocument>> ExpiringAsync(int withinDays=30,CancellationToken cancellationToken=default)
 {
  await using HumanResourceDbContext context=await factory.CreateDbContextAsync(cancellationToken);
  System.DateTime today=Today;
  // There is no lower bound, so documents that have already expired are also returned.
  System.DateTime limit=today.AddDays(withinDays);
  var rows=await context.EmployeeDocuments.AsNoTracking()
   .Where(d=>!d.IsSuperseded&&d.ValidUntil!=null&&d.ValidUntil<=limit&&d.Employee.IsActive)
   .Select(d=>new{Document=d,d.Employee.SerialNumber,d.Employee.Name}).ToListAsync(cancellationToken);
  // Results run from soonest ValidUntil to latest, with ties ordered by employee serial.
  return rows.Select(r=>new ExpiringDocument(r.Document,r.SerialNumber,r.Name,DocumentRules.ExpiryOf(r.Document.ValidUntil,today,withinDays),DocumentRules.DaysLeft(r.Document.ValidUntil,today)??0))
   .OrderBy(r=>r.Document.ValidUntil).ThenBy(r=>r.EmployeeSerial).ToList();
 }
}
