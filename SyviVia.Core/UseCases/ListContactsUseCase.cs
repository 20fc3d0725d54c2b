/*
 * Returns one page of contacts plus the total contact count, both taken straight from the
 * repository.
 */
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

public class ListContactsUseCase
{
    private readonly IContactRepository _repository;
    
    public ListContactsUseCase(IContactRepository repository)
    {
        _repository = repository;
    }
    
    public async Task<ListContactsResult> ExecuteAsync(int skip = 0, int take = 100, bool favoritesFirst = false)
    {
        var contacts = await _repository.ListAsync(skip, take, favoritesFirst);
        // This is a separate count query, so TotalCount can exceed the page size. For example,
        // skip 100 and take 100 over 250 contacts returns at most 100 contacts with a total of
        // 250.
        var totalCount = await _repository.CountAsync();
        
        return new ListContactsResult
        {
            Contacts = contacts,
            TotalCount = totalCount
        };
    }
}

public class ListContactsResult
{
    public List<Contact> Contacts { get; set; } = new();
    public int TotalCount { get; set; }
}
