/*
 * Builds the information view model, then refreshes that same model asynchronously, with a flag
 * named updateTaskList.
 */
using System.Threading.Tasks;
using Quadania.Client.NewTray.Interfaces.ViewModel;

namespace Quadania.Client.NewTray.Interfaces.ModelBuilder
{
    public interface IInformationViewModelBuilder
    {
        IInformationViewModel Build();
        Task UpdateValues(IInformationViewModel model, bool updateTaskList);
    }
}
