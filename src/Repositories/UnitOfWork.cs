using TodoJwt.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading.Tasks;

namespace TodoJwt.Repositories
{
    public class UnitOfWork
    {
        private readonly TodoDbContext _context;
        public readonly IdentityRepository IdentityRepository;
        public readonly TodoRepository TodoRepository;

        public UnitOfWork(TodoDbContext context, IdentityRepository identityRepository, TodoRepository todoRepository)
        {
            _context = context;
            IdentityRepository = identityRepository;
            TodoRepository = todoRepository;
        }

        public async Task SaveChangesAsync()
        {
            // Awaited so that a failed save surfaces to the caller.
            await _context.SaveChangesAsync();
        }
    }
}
