/*
 * Turns invoice enums into text with ToString, so a defined value yields its declared member name
 * and renaming a member changes the stored text.
 */
namespace PririVel.Domain.Invoices;

public static class InvoiceDomainText
{
    public static string Status(InvoiceFileStatus value) => value.ToString();
    public static string Source(InvoiceFileSource value) => value.ToString();
    public static string DocType(InvoiceDocType value) => value.ToString();
    public static string ReprocessJobStatus(InvoiceDriveReprocessJobStatus value) => value.ToString();
}
