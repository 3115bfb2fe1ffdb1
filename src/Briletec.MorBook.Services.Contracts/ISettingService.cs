/*
 * Adds string-code lookup, UNC paths and signature image dimensions to the generic setting
 * contract.
 */
namespace Briletec.MorBook.Services.Contracts
{
    using Domain.Entities;

    public interface ISettingService : IBaseService<Setting>
    {
        string Find(string code);
        string GetUncPathToCentralDb();
        string GetUncPath();
        int GetSignatureImageWidth();
        int GetSignatureImageHeight();
    }
}
