/*
 * Declares a disposable contract with a single asynchronous SendError operation that takes no
 * arguments.
 */
using System;
using System.Threading.Tasks;

namespace BelroNia.Application.Interfaces;

public interface IErrorSender : IDisposable
{
    public Task SendError();
}
