/*
 * Sends a file's hash to the remote check endpoint, or uploads the file itself to the scan
 * endpoint, through IApiClient. Every failure comes back as a response object rather than an
 * exception. CheckHash posts to /check_hash and ScanFile uploads to /scan_file with the file name
 * in the query. The two Repeat methods call these again after a pause while the answer is still
 * pending. A failed call returns result false with an outcome of RESPONSE_IS_NULL or "Exception -
 * " followed by the message.
 */
namespace IRIS.Services
{
    using AutoMapper;
    using IRIS.Clients;
    using IRIS.Helpers;
    using IRIS.Models.Api;
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class IrisService : IIrisService
    {
        private IApiClient _client;
        private readonly IMapper _mapper;

        public IrisService(IApiClient client, IMapper mapper)
        {
            _client = client;
            _mapper = mapper;
        }

        public async Task<CheckHashResponse> CheckHash(CheckHashRequest request)
        {
            try
            {
                var result = await _client.RequestContent<CheckHashResponse, CheckHashRequest>(method: HttpMethod.Post, respath: "/check_hash", request);

                if (result == null)
                    return new CheckHashResponse { result = false, outcome = "RESPONSE_IS_NULL" };

                return result;
            }
            catch (Exception ex)
            {
                return new CheckHashResponse { result = false, outcome = $"Exception - {ex.Message}" };
            }
        }

        public async Task<CheckHashResponse> CheckHashRepeat(CheckHashRequest request, int repeat)
        {
            try
            {
                // RecheckDelay is in seconds, so 30 gives a 30,000 ms pause. With no settings the
                // pause is also 30,000 ms.
                var delay = SettingsHelper.GetSettings() != null
                    ? SettingsHelper.GetSettings().RecheckDelay * 1000
                    : 30000;

                var currentRetry = 0;
                var result = await CheckHash(request);
                // The loop only repeats on HASH_CHECK_PENDING. With repeat 10 the hash is sent at
                // most 11 times: the first call plus ten retries, each after the pause. With
                // repeat 0 the first answer is returned as it is.
                while (result != null && result.outcome == "HASH_CHECK_PENDING")
                {
                    if (repeat == currentRetry)
                        break;
                    currentRetry++;
                    await Task.Delay(delay);
                    result = await CheckHash(request);
                }


                if (result != null)
                    return result;
                else
                    return new CheckHashResponse { result = false, outcome = "RESPONSE_IS_NULL" };
            }
            catch (Exception ex)
            {
                return new CheckHashResponse { result = false, outcome = $"Exception - {ex.Message}" };
            }
        }

        public async Task<ScanFileResponse> ScanFile(ScanFileRequest request)
        {
            try
            {
                // The name is escaped so spaces and other reserved characters survive in the query
                // string, while request.path names the local file that Upload sends.
                var result = await _client.Upload<ScanFileResponse>($"/scan_file?filename={Uri.EscapeDataString(request.filename)}", request.path);
                if (result == null)
                    return new ScanFileResponse { result = false, outcome = "RESPONSE_IS_NULL" };

                return result;
            }
            catch (Exception ex)
            {
                return new ScanFileResponse { result = false, outcome = $"Exception - {ex.Message}" };
            }
        }

        public async Task<ScanFileResponse> ScanFileRepeat(ScanFileRequest request, int repeat)
        {
            try
            {
                var delay = SettingsHelper.GetSettings() != null
                    ? SettingsHelper.GetSettings().RecheckDelay * 1000
                    : 30000;

                var currentRetry = 0;
                var result = await ScanFile(request);
                // Repeats under the same rule as CheckHashRepeat, including the test for
                // HASH_CHECK_PENDING.
                while (result != null && result.outcome == "HASH_CHECK_PENDING")
                {
                    if (repeat == currentRetry)
                        break;
                    currentRetry++;
                    await Task.Delay(delay);
                    result = await ScanFile(request);
                }

                if (result != null)
                    return result;
                else
                    return new ScanFileResponse { result = false, outcome = "RESPONSE_IS_NULL" };
            }
            catch (Exception ex)
            {
                return new ScanFileResponse { result = false, outcome = $"Exception - {ex.Message}" };
            }
        }
    }
}
