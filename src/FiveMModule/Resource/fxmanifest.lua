-- AMP's integration resource: reports the server's log to the panel and tells it when the server is ready
fx_version 'cerulean'
games { 'gta5', 'rdr3' }

server_script 'AMPFiveMIntegrationServer.net.dll'
