/*
 * Async data-access contract for Packages entities, found by either a string package id or an int
 * id; writes report success as a bool, and Delete takes only the string id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Patch.Management.EFCore.Models;

namespace Patch.Management.EFCore.Repositories.Interface
{
    public interface IPackagesRepository
    {
        Task<Packages> Find(string packageId);

        Task<Packages> Find(int id);

        Task<List<Packages>> GetAll();

        Task<List<Packages>> GetAllActive();

        Task<Packages> GetLatest();

        Task<bool> Save(Packages packages);

        Task<bool> Upsert(Packages packages);

        Task Delete(string packageId);
    }
}
