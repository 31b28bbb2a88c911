// System.Threading (an implicit using) also holds a Monitor type; in this part Monitor is the entity.
global using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;
