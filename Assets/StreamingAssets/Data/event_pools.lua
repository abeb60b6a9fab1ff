-- Overrides of event_pools.json: each entry replaces a whole pool. None are needed yet.
return {}
