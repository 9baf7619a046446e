/*
 * Kinds of document content; Unknown is value 0, so a default value reads as Unknown.
 */
namespace PaperPilot.Core.Documents;

public enum DocumentClass
{
    Unknown,
    Invoice,
    Receipt,
    UtilityBill,
    BankStatement,
    Contract,
    ProductManual,
    GeneralCorrespondence,
    TaxDocument,
    MedicalStatement,
    InsuranceDocument,
    PayStub,
    Report,
}
