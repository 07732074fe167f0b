/*
 * Reads and writes awareness exams and named awareness state entries through AwarenessContext.
 * Each method opens its own DI scope and context, so no context outlives a single call. Reads run
 * as no-tracking queries. Exam writes save at once and then detach the entity, so the caller's
 * object is no longer tied to a context that is about to be disposed. Timestamps are stored as
 * Unix milliseconds taken from UTC.
 */
using System.Linq.Expressions;
using Guardian.EfCore.Context;
using Guardian.EfCore.Models.General.Awareness;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Repositories;

public class AwarenessRepository : IAwarenessRepository
{
    /// <summary>
    /// Holding the factory rather than a context lets each method resolve a new AwarenessContext
    /// from its own scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public AwarenessRepository(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<List<AwarenessExam>> GetAwarenessExams()
    {
        // Create a scoped context for each call to avoid concurrency issues.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AwarenessContext>();
        // Use AsNoTracking since the results are read-only.
        return await context.AwarenessExams.AsNoTracking().ToListAsync();
    }

    public async Task<AwarenessExam> GetAwarenessExamById(int id)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AwarenessContext>();
        // FirstOrDefaultAsync yields null when no exam has this id.
        return await context.AwarenessExams
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == id);
    }

    public async Task<long> GetLastExamCreatedBySid(string sidNumber)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AwarenessContext>();
        // Sorting by CreatedUnixMs descending and taking the first row gives the newest exam for
        // this SID.
        var exam = await context.AwarenessExams
            .AsNoTracking()
            .Where(e => e.SidNumber == sidNumber)
            .OrderByDescending(e => e.CreatedUnixMs)
            .FirstOrDefaultAsync();
        // Returns 0 when the SID has no exams, so callers get a number rather than null.
        return exam?.CreatedUnixMs ?? 0L;
    }

    public async Task<int> AddAwarenessExam(AwarenessExam exam)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AwarenessContext>();

        // Overwrites any CreatedUnixMs already set on the incoming exam with the current time.
        exam.CreatedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await context.AwarenessExams.AddAsync(exam);
        await context.SaveChangesAsync();
        // Id is read after SaveChangesAsync, once the saved value is on the entity.
        var result = exam.Id;
        context.Entry(exam).State = EntityState.Detached;
        return result;
    }

    public async Task UpdateAwarenessExam(AwarenessExam exam)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AwarenessContext>();
        // Update marks every property as modified, so the exam must carry complete values.
        context.AwarenessExams.Update(exam);
        await context.SaveChangesAsync();
        context.Entry(exam).State = EntityState.Detached;
    }

    public async Task<string> GetAwarenessStateByName(string name)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AwarenessContext>();
        var state = await context.AwarenessState
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Name == name);
        // Returns null when no state row has this name.
        return state?.Data;
    }

    public async Task SetAwarenessState(string name, string data)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AwarenessContext>();
        // This query is tracked, unlike the reads, so the context can save changes made to the
        // loaded row.
        var state = await context.AwarenessState.FirstOrDefaultAsync(s => s.Name == name);
        if (state == null)
        {
            state = new AwarenessState
            {
                Name = name,
                Data = data,
                CreatedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            await context.AwarenessState.AddAsync(state);
        }
        else
        {
            state.Data = data;
            // CreatedUnixMs is refreshed on every set, so it holds the time of the latest write,
            // not the first.
            state.CreatedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            context.AwarenessState.Update(state);
        }
        await context.SaveChangesAsync();
    }
}
