namespace IRIS.Services
{
    using IRIS.Models.Api;
    using System.Threading.Tasks;

    public interface IIrisService
    {
        Task<CheckHashResponse> CheckHash(CheckHashRequest request);

        Task<CheckHashResponse> CheckHashRepeat(CheckHashRequest request, int repeat);

        Task<ScanFileResponse> ScanFile(ScanFileRequest request);

        Task<ScanFileResponse> ScanFileRepeat(ScanFileRequest request, int repeat);
    }
}
