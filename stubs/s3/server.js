// S3 stand-in for tests and the example: starts the npm package @20minutes/s3rver (it replaces
// the real object storage) on 127.0.0.1 and prints the port in use. Key pair: S3RVER / S3RVER.
// Usage: node --openssl-legacy-provider server.js PORT BUCKET[,BUCKET...] DIR (PORT 0: any free port)
const S3rver = require('@20minutes/s3rver');

const [port = '4568', buckets = 'bucket', directory = 'data'] = process.argv.slice(2);
new S3rver({
    address: '127.0.0.1',
    port: Number(port),
    silent: true,
    directory,
    configureBuckets: buckets.split(',').map((name) => ({ name })),
}).run().then(({ port: used }) => console.log(used));
