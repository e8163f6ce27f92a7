/*
 * Declares a class with no fields, no methods and only an empty public parameterless constructor,
 * so it holds no state.
 */
namespace IxvoLio.Abp.LowCode.Repositories;

using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

public class DataModelBaseRepository 
{
    public DataModelBaseRepository()
    {
    }
}
