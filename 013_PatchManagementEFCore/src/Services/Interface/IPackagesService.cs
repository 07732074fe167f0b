/*
 * Service-layer contract that mirrors IPackagesRepository but uses PackageDetailsData API models
 * in place of Packages entities in every argument and result; only Delete still takes the raw
 * package id string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Patch.Management.Core.Models.Api.PackageDetails;

namespace Patch.Management.EFCore.Services.Interface
{
    public interface IPackagesService
    {
        Task<PackageDetailsData> Find(int id);

        Task<PackageDetailsData> Find(string packageid);

        Task<List<PackageDetailsData>> GetAll();

        Task<List<PackageDetailsData>> GetAllActive();

        Task<PackageDetailsData> GetLatest();

        Task<bool> Save(PackageDetailsData packageDetailsData);

        Task<bool> Upsert(PackageDetailsData packageDetailsData);

        Task Delete(string packageId);
    }
}
