// Works around a Mono 6.8 WCF defect for the programs that run the plug-in (FrontHost, tests):
// Mono's ClientRuntimeChannel.OnAbort() aborts the channel factory shared by every channel of a
// ChannelFactory<T>, so after one aborted call (e.g. while the service is down) no channel can be
// created again. The endpoint behavior, switched on in App.config, puts a binding element on top of
// the configured binding whose channel factory does not pass Abort() on. .NET does not need it.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace MonoWcfFixes
{
    /// <summary>Wraps the endpoint's binding, just before the channel factory is built, with <see cref="AbortTolerantBindingElement"/>.</summary>
    public sealed class AbortTolerantEndpointBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            var customBinding = endpoint.Binding as CustomBinding;
            if (customBinding != null && customBinding.Elements.Find<AbortTolerantBindingElement>() != null)
            {
                return;
            }

            var wrapped = new CustomBinding(endpoint.Binding);
            wrapped.Elements.Insert(0, new AbortTolerantBindingElement());
            endpoint.Binding = wrapped;
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    /// <summary>The App.config element (behaviorExtensions) of <see cref="AbortTolerantEndpointBehavior"/>.</summary>
    public sealed class AbortTolerantBehaviorElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(AbortTolerantEndpointBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new AbortTolerantEndpointBehavior();
        }
    }

    public sealed class AbortTolerantBindingElement : BindingElement
    {
        public override BindingElement Clone()
        {
            return new AbortTolerantBindingElement();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return context.GetInnerProperty<T>();
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            return context.CanBuildInnerChannelFactory<TChannel>();
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            return new AbortTolerantChannelFactory<TChannel>(context.BuildInnerChannelFactory<TChannel>());
        }
    }

    /// <summary>Passes everything to the inner channel factory but Abort(), which every aborted channel calls under Mono.</summary>
    public sealed class AbortTolerantChannelFactory<TChannel> : IChannelFactory<TChannel>
    {
        private readonly IChannelFactory<TChannel> inner;

        public AbortTolerantChannelFactory(IChannelFactory<TChannel> inner)
        {
            this.inner = inner;
        }

        public event EventHandler Closed { add { inner.Closed += value; } remove { inner.Closed -= value; } }

        public event EventHandler Closing { add { inner.Closing += value; } remove { inner.Closing -= value; } }

        public event EventHandler Faulted { add { inner.Faulted += value; } remove { inner.Faulted -= value; } }

        public event EventHandler Opened { add { inner.Opened += value; } remove { inner.Opened -= value; } }

        public event EventHandler Opening { add { inner.Opening += value; } remove { inner.Opening -= value; } }

        public CommunicationState State
        {
            get { return inner.State; }
        }

        public TChannel CreateChannel(EndpointAddress to)
        {
            return inner.CreateChannel(to);
        }

        // Public: Mono's ClientRuntimeChannel looks this overload up by reflection.
        public TChannel CreateChannel(EndpointAddress to, Uri via)
        {
            return inner.CreateChannel(to, via);
        }

        public T GetProperty<T>() where T : class
        {
            return inner.GetProperty<T>();
        }

        public void Abort()
        {
        }

        public void Close()
        {
            inner.Close();
        }

        public void Close(TimeSpan timeout)
        {
            inner.Close(timeout);
        }

        public IAsyncResult BeginClose(AsyncCallback callback, object state)
        {
            return inner.BeginClose(callback, state);
        }

        public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return inner.BeginClose(timeout, callback, state);
        }

        public void EndClose(IAsyncResult result)
        {
            inner.EndClose(result);
        }

        public void Open()
        {
            inner.Open();
        }

        public void Open(TimeSpan timeout)
        {
            inner.Open(timeout);
        }

        public IAsyncResult BeginOpen(AsyncCallback callback, object state)
        {
            return inner.BeginOpen(callback, state);
        }

        public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return inner.BeginOpen(timeout, callback, state);
        }

        public void EndOpen(IAsyncResult result)
        {
            inner.EndOpen(result);
        }
    }
}
