using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TodoJwt.Repositories;
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;
using TodoJwt.Dto.Input;
using TodoJwt.Domain;
using AutoMapper;
using TodoJwt.Dto.Output;
using TodoJwt.Services;

namespace TodoJwt.Controllers
{
	[Authorize(Roles = "access")]
	[Route("todo")]
	public class TodoController : Controller
	{
		private readonly UnitOfWork _unitOfWork;
		private readonly IMapper _mapper;
		private readonly CipherService _cipherService;
		/// <summary>
		/// GetCurrentUser sets this at the start of each action, and every repository call here
		/// reads it, so it must be assigned before any of them.
		/// </summary>
		private string _userId;
		public TodoController(UnitOfWork unitOfWork, IMapper mapper, CipherService cipherService)
		{
			_unitOfWork = unitOfWork;
			_mapper = mapper;
			_cipherService = cipherService;
		}

		[HttpGet]
		public async Task<IActionResult> GetAllTodoItems([FromQuery]bool? isDone = null) 
		{
			GetCurrentUser();
			if (string.IsNullOrWhiteSpace(_userId))
			{
				return Unauthorized();
			}

			// A missing query value returns every item, while ?isDone=true or ?isDone=false
			// returns only items in that state.
			var todoItems = isDone == null ? await _unitOfWork.TodoRepository.GetAllTodoItemsAsync(_userId) 
				: await _unitOfWork.TodoRepository.GetTodoItemsByIsDoneAsync(_userId, isDone.Value);

			return Ok(_mapper.Map<IEnumerable<TodoItemOutputDto>>(todoItems));
		}

		[HttpGet("{name}")]
		[HttpHead("{name}")]
		public async Task<IActionResult> GetSingleTodoItem([FromRoute]string name)
		{
			GetCurrentUser();
			if (string.IsNullOrWhiteSpace(_userId))
			{
				return Unauthorized();
			}

			var nameExists = await _unitOfWork.TodoRepository.TodoItemExistsAsync(_userId, name);

			if (!nameExists)
			{
				return NotFound();
			}

			var todoItem = await _unitOfWork.TodoRepository.GetSingleTodoItemAsync(_userId, name);

			return Ok(_mapper.Map<TodoItemOutputDto>(todoItem));
		}

		[HttpPost]
		public async Task<IActionResult> AddTodoItem([FromBody]TodoItemRegistrationModel todoModel)
		{
			GetCurrentUser();
			if (!ModelState.IsValid)
			{
				return BadRequest();
			}

			// Names are unique per user: if this _userId already has the name, the action returns
			// 409 before anything is mapped.
			var nameExist = await _unitOfWork.TodoRepository.TodoItemExistsAsync(_userId, todoModel.Name);

			if (nameExist)
			{
				return StatusCode(StatusCodes.Status409Conflict);
			}

			var todoItem = _mapper.Map<TodoItem>(todoModel);
			// The owner is set after mapping, so it always comes from the claim and never from the
			// request body.
			todoItem.UserId = _userId;

			// SaveChangesAsync runs only when the add reports success, so a failed add returns 400
			// with nothing saved.
			var success = await _unitOfWork.TodoRepository.AddTodoItemAsync(todoItem);

			if (!success)
			{
				return BadRequest("error when adding new item");
			}

			await _unitOfWork.SaveChangesAsync();

			return Ok(_mapper.Map<TodoItemOutputDto>(todoItem));
		}

		[HttpDelete]
		public async Task<IActionResult> DeleteTodoItem([FromQuery]string name)
		{
			GetCurrentUser();
			if (string.IsNullOrWhiteSpace(name))
			{
				return BadRequest();
			}
			var nameExists = await _unitOfWork.TodoRepository.TodoItemExistsAsync(_userId, name);
			if (!nameExists)
			{
				// if not found return not found
				return NotFound();
			}

			await _unitOfWork.TodoRepository.DeleteTodoItemAsync(_userId, name);
			await _unitOfWork.SaveChangesAsync();

			return NoContent();
		}

		[HttpPut]
		public async Task<IActionResult> MarkTodoItemAsDone([FromQuery]string name)
		{
			GetCurrentUser();
			if (string.IsNullOrWhiteSpace(name))
			{
				return BadRequest();
			}
			var nameExists = await _unitOfWork.TodoRepository.TodoItemExistsAsync(_userId, name);
			if (!nameExists)
			{
				return NotFound();
			}

			await _unitOfWork.TodoRepository.MarkTodoItemAsDoneAsync(_userId, name);
			await _unitOfWork.SaveChangesAsync();

			return NoContent();
		}

		/// <summary>
		/// Reads the NameIdentifier claim, which holds the user id encrypted, and decrypts it.
		/// </summary>
		private void GetCurrentUser()
		{
			// FindFirstValue yields null when the claim is absent; what Decrypt then returns
			// decides whether the blank-id checks answer 401.
			_userId = _cipherService.Decrypt(User.FindFirstValue(ClaimTypes.NameIdentifier));
		}
	}
}
