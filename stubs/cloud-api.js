// Stand-in for the maker's cloud API server, which is not to be had here: a small HTTP server on
// 127.0.0.1 that answers every call of NotificationHubHelper from a store of its own, with blob
// SAS URIs of Azurite (the Azure Storage emulator) for uploads and downloads.
const http = require('http');
const { BlobServiceClient, StorageSharedKeyCredential, generateBlobSASQueryParameters,
  ContainerSASPermissions, BlobSASPermissions } = require('@azure/storage-blob');

const port = Number(process.env.CLOUD_API_PORT || 7071);
// Azurite's own development account.
const account = 'devstoreaccount1';
const credential = new StorageSharedKeyCredential(account,
  'Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==');
const blobEndpoint = `http://127.0.0.1:${process.env.AZURITE_BLOB_PORT || 10000}/${account}`;
const blobService = new BlobServiceClient(blobEndpoint, credential);

const backups = [];
const messages = [];

const containerName = (licenseNumber) => 'backup-' + String(licenseNumber).toLowerCase().replace(/[^a-z0-9]/g, '');
const expiresOn = () => new Date(Date.now() + 60 * 60 * 1000);

function sasUri(containerName, blobName, permissions) {
  const sas = generateBlobSASQueryParameters({ containerName, blobName, permissions, expiresOn: expiresOn() }, credential);
  return `${blobEndpoint}/${containerName}${blobName ? '/' + encodeURIComponent(blobName) : ''}?${sas}`;
}

const ofLicense = (licenseNumber) => backups.filter(b => b.LicenseNumber === licenseNumber);
const newest = (list) => list.reduce((a, b) => (!a || b.CreationDateTime > a.CreationDateTime ? b : a), null);
const levelModel = (b) => b && { CreationDateTime: b.CreationDateTime, DatabaseList: b.DatabaseList };

function restoreLevel(b) {
  return b && { Level: b.Level, BlobId: b.BlobId, CreationDateTime: b.CreationDateTime,
    SasDownloadUri: sasUri(containerName(b.LicenseNumber), b.BlobId, BlobSASPermissions.parse('r')) };
}

// The chain a backup is restored from: the newest L0 up to it, the newest L1 between that L0 and it.
function restoreChain(backup) {
  const before = ofLicense(backup.LicenseNumber).filter(b => !b.Deleted && b.CreationDateTime <= backup.CreationDateTime);
  const l0 = backup.Level === 0 ? backup : newest(before.filter(b => b.Level === 0));
  const l1 = backup.Level === 1 ? backup : backup.Level === 2
    ? newest(before.filter(b => b.Level === 1 && l0 && b.CreationDateTime >= l0.CreationDateTime)) : null;
  return { Level: backup.Level, DatabaseList: backup.DatabaseList, RestoreL0: restoreLevel(l0),
    RestoreL1: restoreLevel(l1), RestoreL2: restoreLevel(backup.Level === 2 ? backup : null) };
}

const handlers = {
  async SendListMessages(req) {
    messages.push(req);
    return { Status: true };
  },
  async GetCloudDataRecoveryBackups(req) {
    const list = ofLicense(req.LicenseNumber).filter(b => req.Year == null || new Date(b.CreationDateTime).getUTCFullYear() === req.Year);
    return { Status: true, Response: list };
  },
  async GetLastBackup(req) {
    const live = ofLicense(req.LicenseNumber).filter(b => !b.Deleted);
    const l0 = newest(live.filter(b => b.Level === 0));
    const l1 = l0 && newest(live.filter(b => b.Level === 1 && b.CreationDateTime >= l0.CreationDateTime));
    const l2 = l1 && newest(live.filter(b => b.Level === 2 && b.CreationDateTime >= l1.CreationDateTime));
    const last = newest(live);
    return { Status: true, Response: { BackupL0: levelModel(l0), BackupL1: levelModel(l1), BackupL2: levelModel(l2),
      LastBackupWithoutLevel: last && last.CreationDateTime } };
  },
  async GetUploadSasUri(req) {
    const name = containerName(req.LicenseNumber);
    await blobService.getContainerClient(name).createIfNotExists();
    return { Status: true, Response: sasUri(name, null, ContainerSASPermissions.parse('racw')) };
  },
  async FileUploadedSuccessfully(req) {
    const backup = { Id: backups.length + 1, LicenseNumber: req.LicenseNumber, AppName: req.AppName, BlobId: req.BlobId,
      Level: req.Level, KBSize: req.KBSize, BackupType: req.BackupType, DatabaseList: req.DatabaseList || [],
      Deleted: false, CreationDateTime: new Date().toISOString() };
    backups.push(backup);
    return { Status: true, Response: backup.Id };
  },
  async GetRestoreFiles(req) {
    const backup = ofLicense(req.LicenseNumber).find(b => b.Id === req.Id);
    return backup ? { Status: true, Response: restoreChain(backup) } : { Status: false, Message: `Backup ${req.Id} not found` };
  },
  async DeleteBackups(req) {
    ofLicense(req.LicenseNumber).filter(b => req.Ids.includes(b.Id)).forEach(b => { b.Deleted = true; });
    return { Status: true };
  },
};

http.createServer((request, response) => {
  let body = '';
  request.on('data', chunk => { body += chunk; });
  request.on('end', async () => {
    const send = (status, data) => {
      response.writeHead(status, { 'Content-Type': 'application/json' });
      response.end(JSON.stringify(data));
    };
    const method = request.url.replace(/^\/api\//, '').split('?')[0];
    // The messages sent, for a person or a test to read.
    if (request.method === 'GET' && method === 'messages') return send(200, messages);
    if (!/^Bearer \S+/.test(request.headers.authorization || '')) return send(401, { Status: false, Message: 'No API key' });
    if (request.method !== 'POST' || !handlers[method]) return send(404, { Status: false, Message: 'Unknown call ' + method });
    try {
      send(200, await handlers[method](JSON.parse(body || '{}')));
    } catch (e) {
      send(200, { Status: false, Message: e.message });
    }
  });
}).listen(port, '127.0.0.1', () => console.log(`cloud API stand-in on http://127.0.0.1:${port}/api/`));
