using TodoJwt.Data;
using TodoJwt.Domain;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace TodoJwt.Repositories
{
    public class TodoRepository
    {
        private readonly TodoDbContext _context;

        public TodoRepository(TodoDbContext context)
        {
            _context = context;
        }

        public async Task<bool> TodoItemExistsAsync(string userId, string name)
        {
            return await _context.TodoItems.AnyAsync(t => t.UserId == userId && t.Name == name);
        }

        public async Task<TodoItem> GetSingleTodoItemAsync(string userId, string name)
        {
            // Yields null when nothing matches and throws when several items share this user and
            // name.
            return await _context.TodoItems.SingleOrDefaultAsync(t => t.UserId == userId && t.Name == name);
        }

        public async Task<IEnumerable<TodoItem>> GetAllTodoItemsAsync(string userId)
        {
            // Oldest first by CreatedAt; ToListAsync runs the query here.
            return await _context.TodoItems.Where(t => t.UserId == userId).OrderBy(t => t.CreatedAt).ToListAsync();
        }

        public async Task<IEnumerable<TodoItem>> GetTodoItemsByIsDoneAsync(string userId, bool isDone)
        {
            return await _context.TodoItems.Where(t => t.UserId == userId && t.IsDone == isDone).OrderBy(t => t.CreatedAt).ToListAsync();
        }

        public async Task<bool> AddTodoItemAsync(TodoItem todoItem)
        {
            try
            {
                // Only begins tracking the item as added; no row is inserted before a save.
                await _context.TodoItems.AddAsync(todoItem);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> DeleteTodoItemAsync(string userId, string name)
        {
            try
            {
                // Any exception from lookup or removal, such as no match or several matches,
                // becomes false below.
                var todoItemToDelete = await _context.TodoItems.SingleOrDefaultAsync(t => t.UserId == userId && t.Name == name);
                _context.TodoItems.Remove(todoItemToDelete);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task MarkTodoItemAsDoneAsync(string userId, string name)
        {
            var todoItemToMarkAsDone = await _context.TodoItems.SingleOrDefaultAsync(t => t.UserId == userId && t.Name == name);
            // Changing the tracked entity is enough; the context detects it when saved.
            todoItemToMarkAsDone.IsDone = true;
        }
    }
}
