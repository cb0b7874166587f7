// Stand-in adapter for the S3 server stand-in: loaded with `node -r` in front of s3rver 3.7.1, it
// lets s3rver answer four things as real S3 does for the AWS SDK for .NET v4 and MinIO's client. A
// body sent with
// aws-chunked streaming signatures (x-amz-content-sha256: STREAMING-...) is unframed into the bare
// object bytes, an x-amz-copy-source whose slashes are percent-encoded is decoded, creating a
// bucket that exists answers BucketAlreadyOwnedByYou (s3rver has a single owner), and a listing
// carries S3's XML namespace, which MinIO's parser needs. All run in the controllers, after
// s3rver has checked the request's signature.
const { PassThrough } = require('stream');
const objects = require('s3rver/lib/controllers/object');
const buckets = require('s3rver/lib/controllers/bucket');
const S3Error = require('s3rver/lib/models/error');

async function unframeChunkedBody(ctx) {
  if (!String(ctx.headers['x-amz-content-sha256'] || '').startsWith('STREAMING-')) return;
  const received = [];
  for await (const piece of ctx.req) received.push(piece);
  const raw = Buffer.concat(received);
  const parts = [];
  // Each chunk is "<hex size>;chunk-signature=...\r\n<bytes>\r\n"; a size of 0 ends the data and
  // only trailers follow.
  for (let position = 0; ;) {
    const lineEnd = raw.indexOf('\r\n', position);
    const size = parseInt(raw.toString('latin1', position, lineEnd).split(';')[0], 16);
    if (!size) break;
    parts.push(raw.subarray(lineEnd + 2, lineEnd + 2 + size));
    position = lineEnd + 2 + size + 2;
  }
  const body = Buffer.concat(parts);
  ctx.req = new PassThrough().end(body);
  ctx.headers['content-length'] = String(body.length);
  if (ctx.headers['content-encoding'] === 'aws-chunked') delete ctx.headers['content-encoding'];
}

for (const name of ['putObject', 'uploadPart']) {
  const original = objects[name];
  objects[name] = async ctx => {
    await unframeChunkedBody(ctx);
    return original(ctx);
  };
}

const putObjectCopy = objects.putObjectCopy;
objects.putObjectCopy = ctx => {
  ctx.headers['x-amz-copy-source'] = decodeURIComponent(ctx.headers['x-amz-copy-source']);
  return putObjectCopy(ctx);
};

const putBucket = buckets.putBucket;
buckets.putBucket = async ctx => {
  if (await ctx.store.getBucket(ctx.params.bucket)) {
    throw new S3Error('BucketAlreadyOwnedByYou', 'You already own the requested bucket.');
  }
  return putBucket(ctx);
};

const getBucket = buckets.getBucket;
buckets.getBucket = async ctx => {
  await getBucket(ctx);
  ctx.body.ListBucketResult['@'].xmlns = 'http://s3.amazonaws.com/doc/2006-03-01/';
};
