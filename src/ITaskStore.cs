/*
 * Declares a disposable store for reading, validating, registering, deleting, enabling and running
 * named scheduled tasks by name and XML.
 */
using System;

namespace FenroVik {
    public interface ITaskStore : IDisposable {
        TaskSnapshot Read(string name);
        void Validate(string name, string xml);
        void Register(string name, string xml);
        void Delete(string name);
        void SetEnabled(string name, bool enabled);
        void Run(string name);
    }
}
