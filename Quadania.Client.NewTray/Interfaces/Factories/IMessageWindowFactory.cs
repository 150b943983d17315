/*
 * A tuple pairs the notice list with an urgent flag; MessageWindowFactory returns null when that
 * list is null or empty.
 */
using System.Collections.Generic;
using Quadania.Client.NewTray.Interfaces.Views;
using Quadania.Common.DataContract;

namespace Quadania.Client.NewTray.Interfaces.Factories
{
    public interface IMessageWindowFactory
    {
        IMessageWindow CreateWindow((List<MessageData> Messages, bool Urgent) messages);
    }
}
