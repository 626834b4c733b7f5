// Configures log4net from the config file beside the exe on runs after the first.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
